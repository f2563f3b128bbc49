// Stand-in adapters of the host program, for the example and the tests: an app-state store
// over a dictionary, an event store over a list, a hardware adapter holding a language and a
// root device, and a logger and telemetry adapter writing one line per call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AddOn.Interfaces.V1;
using IEventDataStoreAdapter.V3;
using IReaverAdapter.V5;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Host.Stubs
{
    public sealed class AppStateStore : IAppStateDataStoreAdapterV1
    {
        public readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        public FSharpOption<string> RequestEntry(string key)
        {
            string value;
            return Entries.TryGetValue(key, out value) ? FSharpOption<string>.Some(value) : null;
        }

        public void AddEntry(string key, string value)
        {
            Entries[key] = value;
        }

        public void RemoveEntry(string key)
        {
            Entries.Remove(key);
        }
    }

    public sealed class EventStore : IEventDataStoreAdapterV3
    {
        public readonly List<SystemAlertV3> Alerts = new List<SystemAlertV3>();

        public IEnumerable<SystemAlertV3> GetSystemEvents(DateTime since)
        {
            return Alerts.Where(a => a.Alert.TimeStamp >= since).ToList();
        }
    }

    public sealed class HardwareAdapter : IReaverAdapterV5
    {
        public string Language;

        public DeviceV5 Root;

        public HardwareAdapter(string language, DeviceV5 root)
        {
            Language = language;
            Root = root;
        }

        public LocaleV5 GetLocale()
        {
            return new LocaleV5 { language = Language };
        }

        public DeviceV5 GetDeviceTree()
        {
            return Root;
        }
    }

    public sealed class TextLogger : ILoggerAdapterV1
    {
        private readonly TextWriter writer;

        public TextLogger(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Info(string id, int version, string message)
        {
            writer.WriteLine("info {0} v{1}: {2}", id, version, message);
        }

        public void Warn(string id, int version, string message)
        {
            writer.WriteLine("warn {0} v{1}: {2}", id, version, message);
        }

        public void Error(string id, int version, string message)
        {
            writer.WriteLine("error {0} v{1}: {2}", id, version, message);
        }
    }

    public sealed class TextTelemetry : ITelemetryAdapterV1
    {
        private readonly TextWriter writer;

        public TextTelemetry(TextWriter writer)
        {
            this.writer = writer;
        }

        private static string Show<T>(FSharpOption<T> option)
        {
            return option == null ? "-" : option.Value.ToString();
        }

        public void TrackAddonAction(string id, int version, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> properties)
        {
            writer.WriteLine("telemetry action {0} v{1}: {2} {3}", id, version, action, Show(details));
        }

        public void TrackClick(string name, string page, FSharpOption<string> scope, FSharpOption<int> version, string action, FSharpOption<string> target, FSharpOption<FSharpMap<string, string>> properties)
        {
            writer.WriteLine("telemetry click {0} on {1} ({2} v{3}): {4} {5}", name, page, Show(scope), Show(version), action, Show(target));
        }

        public void TrackException(Exception exception, string message)
        {
            writer.WriteLine("telemetry exception {0}: {1}", message, exception.Message);
        }
    }
}
