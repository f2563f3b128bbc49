/*
 * Pins down when Load refuses and with what reason, which alert keys count, how the page follows
 * device and language, when DisplayDate moves, how stored status values map, and what each
 * callback name does. Refusal reads the reason of a failed load, and most tests build several
 * fresh hosts in turn so each case starts from empty stores.
 */
using System;
using Addon.Interfaces.V3;
using Xunit;

/// <summary>
/// The refusals, fallbacks and rules that Load, the page and the callbacks rest on.
/// </summary>
public class RuleTests
{
    private static string Refusal(TestHost host)
    {
        // Fails the test if Load succeeds, then gives the refusal reason.
        Tuple<bool, string> result = host.Load();
        Assert.False(result.Item1);
        return result.Item2;
    }

    [Fact]
    public void LoadRefusesWithItsReason()
    {
        // A present alert does not help when the app state store is missing.
        TestHost host = new TestHost { HasAppState = false };
        host.Alert("smart_checksum", 1);
        Assert.Equal("appstate_datastore_missing", Refusal(host));

        // This host has no alerts either, yet the missing event store is the reason given.
        host = new TestHost { HasEvents = false };
        Assert.Equal("event_datastore_missing", Refusal(host));

        host = new TestHost();
        // The only checksum alert is 31 days old and the recent one has another key, so neither
        // counts; the refusal also removes the stored status.
        host.Alert("smart_checksum", 31);
        host.Alert("battery_low", 1);
        host.AppState.AddEntry(TestHost.StatusKey, "dismissed");
        Assert.Equal("missing_checksum_error", Refusal(host));
        Assert.False(host.AppState.Entries.ContainsKey(TestHost.StatusKey));

        // A drive that reports only TRIM is not a SMART device.
        host = new TestHost(root: TestHost.Node("{pc}", TestHost.Drive("{disk}", "TRIM")));
        host.Alert("smart_checksum", 1);
        Assert.Equal("missing_smart_device", Refusal(host));

        host = new TestHost();
        // A title of only white space counts as missing, as do an empty message and a null device
        // name.
        host.Alert("smart_checksum", 1, title: " ");
        Assert.Equal("title_missing", Refusal(host));
        host = new TestHost();
        host.Alert("smart_checksum", 1, message: "");
        Assert.Equal("message_missing", Refusal(host));
        host = new TestHost();
        host.Alert("smart_checksum", 1, name: null);
        Assert.Equal("device_name_missing", Refusal(host));
    }

    [Fact]
    public void ChecksumKeysCountWhateverTheirCaseAndTheNewestWins()
    {
        TestHost host = new TestHost();
        // Both checksum keys count despite their mixed case; the threshold one, two days old, is
        // newer than the three-day one, and the battery alert, though newest, is ignored.
        host.Alert("SMART_Checksum", 3, title: "Plain");
        host.Alert("Smart_Threshold_CHECKSUM", 2, title: "Threshold");
        host.Alert("battery_low", 1, title: "Battery");
        host.Load();
        Assert.Equal("Threshold", host.Notification.Title);

        host = new TestHost();
        // An upper-case key alone is enough to load.
        host.Alert("SMART_CHECKSUM", 1, title: "Plain");
        host.Load();
        Assert.Equal("Plain", host.Notification.Title);
    }

    [Fact]
    public void PageFollowsDeviceAndLanguage()
    {
        TestHost host = new TestHost();
        // {usb} is not in the default tree, so the name shows as plain text, the script's device
        // string is empty, and an English page runs left to right.
        host.Alert("smart_checksum", 1, guid: "{usb}", name: "USB stick");
        string html = host.LoadPage();
        Assert.Contains("Device: USB stick</p>", html);
        Assert.Contains("device: ''", html);
        Assert.Contains("dir=\"ltr\"", html);

        // Arabic turns the page right to left.
        host = new TestHost("ar");
        host.Alert("smart_checksum", 1);
        Assert.Contains("dir=\"rtl\"", host.LoadPage());

        // An upper-case code still selects German texts, and the alert time is shown in local time
        // as day.month.year hours:minutes.
        host = new TestHost("DE");
        DateTime time = host.Alert("smart_checksum", 1);
        html = host.LoadPage();
        Assert.Contains("Gerät: <a", html);
        Assert.Contains(">Diagnose starten</a>", html);
        Assert.Contains(">Ausblenden</button>", html);
        Assert.Contains(time.ToLocalTime().ToString("d.M.yyyy HH:mm"), html);

        // An unknown language falls back to English texts and leaves a warning about the missing
        // text in Lines.
        host = new TestHost("xx");
        host.Alert("smart_checksum", 1);
        html = host.LoadPage();
        Assert.Contains("Device: <a", html);
        Assert.Contains(">Run diagnostics</a>", html);
        Assert.Contains("warning: xx_Device_missing", host.Lines.ToString());

        // Each pair holds a GUID and how it must appear in the single-quoted script string: a
        // quote, a double quote and a backslash each get a backslash before them.
        foreach (string[] guid in new[] { new[] { "{a'b}", "{a\\'b}" }, new[] { "{a\"b}", "{a\\\"b}" }, new[] { "{a\\b}", "{a\\\\b}" } })
        {
            host = new TestHost(root: TestHost.Node("{pc}", TestHost.Drive(guid[0], "SMART")));
            host.Alert("smart_checksum", 1, guid: guid[0]);
            Assert.Contains("device: '" + guid[1] + "'", host.LoadPage());
        }
    }

    [Fact]
    public void DisplayDateMovesOnlyForADriveNotYetReported()
    {
        // Two SMART drives; the first load sets DisplayDate to the three-day alert.
        TestHost host = new TestHost(root: TestHost.Node("{pc}", TestHost.Drive("{disk}", "SMART"), TestHost.Drive("{disk2}", "SMART")));
        DateTime first = host.Alert("smart_checksum", 3);
        host.Load();
        // A newer alert for the same drive leaves DisplayDate at the first report.
        host.Alert("smart_checksum", 2);
        host.Load();
        Assert.Equal(first, host.Notification.DisplayDate);

        // An alert for the drive not yet reported moves DisplayDate to its time.
        DateTime other = host.Alert("smart_checksum", 1, guid: "{disk2}");
        host.Load();
        Assert.Equal(other, host.Notification.DisplayDate);
    }

    [Fact]
    public void StatusMapsTheStoredValue()
    {
        TestHost host = new TestHost();
        host.Alert("smart_checksum", 1);
        host.Load();
        Assert.Equal(ToolboxNotificationStatusV3.Unread, host.Notification.Status);
        // Status reads the stored value each time, so a change after Load shows at once: nothing
        // stored gives Unread, "dismissed" gives Dismissed and "archived" gives Deleted.
        host.AppState.AddEntry(TestHost.StatusKey, "dismissed");
        Assert.Equal(ToolboxNotificationStatusV3.Dismissed, host.Notification.Status);
        host.AppState.AddEntry(TestHost.StatusKey, "archived");
        Assert.Equal(ToolboxNotificationStatusV3.Deleted, host.Notification.Status);
    }

    [Fact]
    public void CallbacksStoreStatusOrTrackClicks()
    {
        TestHost host = new TestHost();
        host.Alert("smart_checksum", 1);
        host.Load();
        // archive and read overwrite the stored status; diagnostics and device only track clicks.
        host.Callback("archive");
        Assert.Equal("archived", host.AppState.Entries[TestHost.StatusKey]);
        host.Callback("read");
        Assert.Equal("read", host.AppState.Entries[TestHost.StatusKey]);
        host.Callback("diagnostics");
        host.Callback("device");
        string lines = host.Lines.ToString();
        Assert.Contains("click link_diagnostics on /notifications/details (SMART.Invalid.Checksum v1): navigate /diagnostics/system_scans", lines);
        Assert.Contains("click link_device on /notifications/details (SMART.Invalid.Checksum v1): navigate /system_information/advanced", lines);
        // Event names are case-sensitive: "Dismiss" changes neither the store nor Lines.
        host.Callback("Dismiss");
        Assert.Equal("read", host.AppState.Entries[TestHost.StatusKey]);
        Assert.Equal(lines, host.Lines.ToString());

        // Here Load is refused, yet a callback still runs: it logs an error and tracks an action
        // with the reason and no details, shown as "-".
        host = new TestHost { HasAppState = false };
        host.Load();
        host.Callback("dismiss");
        lines = host.Lines.ToString();
        Assert.Contains("error SMART.Invalid.Checksum v1: appstate_datastore_missing", lines);
        Assert.Contains("telemetry action SMART.Invalid.Checksum v1: appstate_datastore_missing -", lines);
    }
}
