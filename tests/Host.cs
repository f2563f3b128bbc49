/*
 * Builds each test's host from the stub adapters and keeps every output the tests assert on. A
 * TestHost starts with both stores present and a tree of one PC holding one SMART disk; a test
 * adds alerts, may seed the app state or clear HasAppState or HasEvents, then calls Load, LoadPage
 * or Callback. Log and telemetry lines all go to Lines, so a test reads them in call order from
 * one string.
 */
using System;
using System.IO;
using System.Linq;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V5;
using Host.Stubs;
using IEventDataStoreAdapter.V3;
using IReaverAdapter.V5;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;

// The add-on's agents are shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the host with the stubs' adapters: one notification, its stores, and one writer that
/// gets every log and telemetry line.
/// </summary>
internal sealed class TestHost
{
    /// <summary>
    /// The app state key under which the notification keeps its status; tests seed it before Load
    /// and read it after callbacks.
    /// </summary>
    public const string StatusKey = "notification.SMART.Invalid.Checksum.Error.status";

    public readonly StringWriter Lines = new StringWriter();
    public readonly AppStateStore AppState = new AppStateStore();
    public readonly EventStore Events = new EventStore();
    public readonly HardwareAdapter Hardware;
    public readonly IToolboxCustomNotificationV5 Notification = new SMARTInvalidChecksum.SmartChecksumNotification();
    /// <summary>
    /// Read at each Load, so set them before calling it; false passes None for that store.
    /// </summary>
    public bool HasAppState = true;
    public bool HasEvents = true;

    public TestHost(string language = "en", DeviceV5 root = null)
    {
        // Without a root the tree is {pc} with one child {disk} reporting SMART, which matches the
        // default GUID of Alert.
        Hardware = new HardwareAdapter(language, root ?? Node("{pc}", Drive("{disk}", "SMART")));
    }

    public static DeviceV5 Drive(string guid, params string[] capabilities)
    {
        return new DeviceV5 { guid = guid, capabilities = capabilities };
    }

    public static DeviceV5 Node(string guid, params DeviceV5[] children)
    {
        return new DeviceV5 { guid = guid, children = children };
    }

    public DateTime Alert(string key, double daysAgo, string guid = "{disk}", string title = "Checksum error", string message = "Bad checksum", string name = "Disk 1")
    {
        // The exact stored time is returned so tests can compare DisplayDate by equality.
        DateTime time = DateTime.UtcNow.AddDays(-daysAgo);
        Events.Alerts.Add(new SystemAlertV3(new AlertV3 { Key = key, TimeStamp = time, DeviceGuid = guid, Title = title, Message = message, DeviceName = name }));
        return time;
    }

    public Tuple<bool, string> Load()
    {
        // Each Load gets fresh logger and telemetry adapters, but both write to the same Lines.
        return Notification.Load(new LoadParametersV5(Hardware,
            HasEvents ? FSharpOption<IEventDataStoreAdapterV3>.Some(Events) : null,
            HasAppState ? FSharpOption<IAppStateDataStoreAdapterV1>.Some(AppState) : null,
            new TextTelemetry(Lines), new TextLogger(Lines)));
    }

    public string LoadPage()
    {
        // Fails the test unless Load succeeds with an empty reason, so HTML is read only from a
        // loaded notification.
        Assert.Equal(Tuple.Create(true, ""), Load());
        return Notification.HTML;
    }

    public void Callback(string notificationEvent)
    {
        // Blocks until the callback has finished, passing no arguments, so the test can check the
        // store right after.
        FSharpAsync.RunSynchronously(Notification.HandleCallbackAsync(notificationEvent, Enumerable.Empty<Tuple<string, string>>()), null, null);
    }
}
