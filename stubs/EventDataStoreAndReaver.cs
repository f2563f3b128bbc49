// Stand-in for the host program's event store (V3) and hardware adapter (V5) contracts. The
// host can't be had here; only the members this add-on calls are declared.
using System;
using System.Collections.Generic;

namespace IEventDataStoreAdapter.V3
{
    public interface IEventDataStoreAdapterV3
    {
        IEnumerable<SystemAlertV3> GetSystemEvents(DateTime since);
    }

    public sealed class AlertV3
    {
        public string Key { get; set; }

        public DateTime TimeStamp { get; set; }

        public string DeviceGuid { get; set; }

        public string DeviceName { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }
    }

    public sealed class SystemAlertV3
    {
        public AlertV3 Alert { get; }

        public SystemAlertV3(AlertV3 alert)
        {
            Alert = alert;
        }
    }
}

namespace IReaverAdapter.V5
{
    public interface IReaverAdapterV5
    {
        LocaleV5 GetLocale();

        DeviceV5 GetDeviceTree();
    }

    public sealed class LocaleV5
    {
        public string language;
    }

    /// <summary>
    /// One node of the host's hardware tree: its GUID, its child devices and the capabilities
    /// the hardware reports, such as "SMART".
    /// </summary>
    public sealed class DeviceV5
    {
        public string guid;

        public IEnumerable<DeviceV5> children = new DeviceV5[0];

        public IEnumerable<string> capabilities = new string[0];
    }
}
