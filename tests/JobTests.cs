/*
 * Checks the paths a normal run takes: loading picks the newest checksum alert, the page and texts
 * come from that alert, the status follows the stored value, a dismiss is stored and tracked, and
 * a SMART drive counts however deep it sits. Each test builds its own TestHost, so stores and
 * Lines start empty.
 */
using System;
using System.Threading.Tasks;
using Addon.Interfaces.V3;
using Xunit;

/// <summary>
/// One test a job, as the host runs the add-on.
/// </summary>
public class JobTests
{
    [Fact]
    public void LoadShowsTheNewestChecksumAlert()
    {
        TestHost host = new TestHost();
        // Same key and drive, one day apart; the alert from one day ago is the newer and gives the
        // title.
        host.Alert("smart_checksum", 2, title: "Older");
        host.Alert("smart_checksum", 1, title: "Newer");
        Assert.Equal(Tuple.Create(true, ""), host.Load());
        Assert.Equal("Newer", host.Notification.Title);

        // Another notification goes away; this one still loads.
        ((IDisposable)new SMARTInvalidChecksum.SmartChecksumNotification()).Dispose();
        Assert.Equal(Tuple.Create(true, ""), host.Load());
        // Status is read on another task with a ten-second wait, so a Status that never returns
        // fails the test instead of hanging it.
        Task<ToolboxNotificationStatusV3> status = Task.Run(() => host.Notification.Status);
        Assert.True(status.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(ToolboxNotificationStatusV3.Unread, status.Result);
    }

    [Fact]
    public void PageCarriesTextsDeviceLinkAndLabels()
    {
        TestHost host = new TestHost();
        host.Alert("smart_checksum", 1, title: "Drive error", message: "Checksum mismatch", name: "SSD 1");
        string html = host.LoadPage();
        Assert.Contains("Drive error", html);
        Assert.Contains("Checksum mismatch", html);
        // The device name becomes a link that calls button_click('Device'), and the GUID goes into
        // the script as a quoted string.
        Assert.Contains("Device: <a onclick=\"button_click('Device')\">SSD 1</a>", html);
        Assert.Contains("device: '{disk}'", html);
        Assert.Contains(">Run diagnostics</a>", html);
        Assert.Contains(">Dismiss</button>", html);
        // No double brace may be left anywhere in the page.
        Assert.DoesNotContain("{{", html);
    }

    [Fact]
    public void TextsAndDisplayDateAfterLoad()
    {
        TestHost host = new TestHost();
        DateTime time = host.Alert("smart_checksum", 1, title: "Drive error", message: "Checksum mismatch");
        host.Load();
        // ToastTitle takes the alert title, both descriptions take its message, and DisplayDate
        // equals the alert's own timestamp.
        Assert.Equal("Drive error", host.Notification.ToastTitle);
        Assert.Equal("Checksum mismatch", host.Notification.ShortDescription);
        Assert.Equal("Checksum mismatch", host.Notification.ToastDescription);
        Assert.Equal(time, host.Notification.DisplayDate);
    }

    [Fact]
    public void StatusComesFromTheStoredValue()
    {
        TestHost host = new TestHost();
        host.Alert("smart_checksum", 1);
        // A stored "read" maps to Read.
        host.AppState.AddEntry(TestHost.StatusKey, "read");
        host.Load();
        Assert.Equal(ToolboxNotificationStatusV3.Read, host.Notification.Status);
    }

    [Fact]
    public void DismissStoresDismissedAndTracksTheClick()
    {
        TestHost host = new TestHost();
        host.Alert("smart_checksum", 1);
        host.Load();
        host.Callback("dismiss");
        Assert.Equal("dismissed", host.AppState.Entries[TestHost.StatusKey]);
        // The expected text follows TextTelemetry's click format: name, page, scope with version,
        // then action and target.
        Assert.Contains("telemetry click button_dismiss on /notifications/details (SMART.Invalid.Checksum v1): navigate /notifications/overview", host.Lines.ToString());
    }

    [Fact]
    public void SmartDrivesAreFoundAtAnyDepth()
    {
        // The SMART drive sits three levels down and reports "smart" in lower case, so the search
        // must cover the whole tree and ignore case.
        TestHost host = new TestHost(root: TestHost.Node("{pc}", TestHost.Node("{bus}", TestHost.Node("{controller}", TestHost.Drive("{deep}", "smart")))));
        host.Alert("smart_checksum", 1, guid: "{deep}");
        Assert.Contains("device: '{deep}'", host.LoadPage());
    }
}
