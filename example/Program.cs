// Does the host program's part: builds the adapters from a scenario file, loads the
// notification, prints what the host would show and sends each given event to it.
// Usage: dotnet run --project example -- SCENARIO.json [EVENT ...]
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V5;
using Host.Stubs;
using IEventDataStoreAdapter.V3;
using IReaverAdapter.V5;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

internal static class Program
{
    /// <summary>
    /// Gives the named property's string, or null when the property is absent; a JSON null also
    /// gives null, while a number or other non-string value makes GetString throw
    /// InvalidOperationException.
    /// </summary>
    private static string Text(JsonElement element, string name)
    {
        JsonElement value;
        return element.TryGetProperty(name, out value) ? value.GetString() : null;
    }

    /// <summary>
    /// Recurses through nested "children" arrays, so a scenario can nest drives at any depth; a
    /// device without "capabilities" or "children" gets empty arrays, and one without "guid" gets a
    /// null GUID.
    /// </summary>
    private static DeviceV5 ReadDevice(JsonElement element)
    {
        JsonElement capabilities;
        JsonElement children;
        return new DeviceV5
        {
            guid = Text(element, "guid"),
            capabilities = element.TryGetProperty("capabilities", out capabilities) ? capabilities.EnumerateArray().Select(c => c.GetString()).ToArray() : new string[0],
            children = element.TryGetProperty("children", out children) ? children.EnumerateArray().Select(ReadDevice).ToArray() : new DeviceV5[0]
        };
    }

    private static int Main(string[] args)
    {
        // Without a scenario path it prints usage and returns 2; every argument after the path is
        // an event name.
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- SCENARIO.json [EVENT ...]");
            return 2;
        }
        // Malformed JSON or an unreadable file throws here, and nothing below catches it.
        JsonElement scenario = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;

        // A left-out "alerts" or "appState" means the host has no such store.
        FSharpOption<IEventDataStoreAdapterV3> eventStore = null;
        JsonElement alerts;
        if (scenario.TryGetProperty("alerts", out alerts))
        {
            EventStore store = new EventStore();
            foreach (JsonElement alert in alerts.EnumerateArray())
            {
                // Each alert needs a numeric "daysAgo", since GetProperty throws when it is
                // absent; the timestamp is measured back from the run, so daysAgo 1.5 puts the
                // alert 36 hours before now.
                store.Alerts.Add(new SystemAlertV3(new AlertV3
                {
                    Key = Text(alert, "Key"),
                    DeviceGuid = Text(alert, "DeviceGuid"),
                    DeviceName = Text(alert, "DeviceName"),
                    Title = Text(alert, "Title"),
                    Message = Text(alert, "Message"),
                    TimeStamp = DateTime.UtcNow.AddDays(-alert.GetProperty("daysAgo").GetDouble())
                }));
            }
            // Left as null, the option stays None, which is how the host says it has no event
            // store.
            eventStore = FSharpOption<IEventDataStoreAdapterV3>.Some(store);
        }
        FSharpOption<IAppStateDataStoreAdapterV1> appState = null;
        JsonElement entries;
        if (scenario.TryGetProperty("appState", out entries))
        {
            AppStateStore store = new AppStateStore();
            foreach (JsonProperty entry in entries.EnumerateObject())
            {
                // Values must be strings; if a name repeats, the stub store's indexer keeps the
                // last value.
                store.AddEntry(entry.Name, entry.Value.GetString());
            }
            appState = FSharpOption<IAppStateDataStoreAdapterV1>.Some(store);
        }
        // "devices" is required and is one root object, not an array; a missing "language" gives a
        // null language.
        HardwareAdapter hardware = new HardwareAdapter(Text(scenario, "language"), ReadDevice(scenario.GetProperty("devices")));
        // Telemetry and the logger both write to Console.Out, so their lines appear among the
        // printed fields in call order.
        LoadParametersV5 parameters = new LoadParametersV5(hardware, eventStore, appState, new TextTelemetry(Console.Out), new TextLogger(Console.Out));

        IToolboxCustomNotificationV5 notification = new SMARTInvalidChecksum.SmartChecksumNotification();
        // Load gives a success flag and a reason text; the status line is printed even when the
        // flag is false.
        Tuple<bool, string> result = notification.Load(parameters);
        Console.WriteLine("Load: {0} {1}", result.Item1, result.Item2);
        Console.WriteLine("Status: {0}", notification.Status);
        // Only a successful load prints the notification's fields; the page goes to
        // notification.html in the working directory, replacing any file there.
        if (result.Item1)
        {
            Console.WriteLine("Id: {0}", notification.Id);
            Console.WriteLine("Version: {0}", notification.Version);
            Console.WriteLine("Title: {0}", notification.Title);
            Console.WriteLine("ShortDescription: {0}", notification.ShortDescription);
            Console.WriteLine("ToastTitle: {0}", notification.ToastTitle);
            Console.WriteLine("ToastDescription: {0}", notification.ToastDescription);
            Console.WriteLine("DisplayDate: {0:o}", notification.DisplayDate);
            Console.WriteLine("Rank: {0}", notification.Rank);
            Console.WriteLine("Level: {0}", notification.Level);
            Console.WriteLine("Category: {0}", notification.Category);
            File.WriteAllText("notification.html", notification.HTML);
            Console.WriteLine("HTML written to notification.html");
        }
        // Events go in command-line order with no arguments, and RunSynchronously waits for each,
        // so the status printed after it already reflects that event; events are sent even when
        // Load failed.
        foreach (string notificationEvent in args.Skip(1))
        {
            FSharpAsync.RunSynchronously(notification.HandleCallbackAsync(notificationEvent, new Tuple<string, string>[0]), null, null);
            Console.WriteLine("{0}: Status {1}", notificationEvent, notification.Status);
        }
        // Disposed once, after the last event.
        notification.Dispose();
        return 0;
    }
}
