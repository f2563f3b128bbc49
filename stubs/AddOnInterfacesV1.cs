// Stand-in for the host program's V1 adapter contracts (logger, telemetry, app state). The
// host can't be had here; only the members this add-on calls are declared.
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace AddOn.Interfaces.V1
{
    public interface ILoggerAdapterV1
    {
        void Info(string id, int version, string message);

        void Warn(string id, int version, string message);

        void Error(string id, int version, string message);
    }

    public interface ITelemetryAdapterV1
    {
        void TrackAddonAction(string id, int version, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> properties);

        void TrackClick(string name, string page, FSharpOption<string> scope, FSharpOption<int> version, string action, FSharpOption<string> target, FSharpOption<FSharpMap<string, string>> properties);

        void TrackException(Exception exception, string message);
    }

    public interface IAppStateDataStoreAdapterV1
    {
        FSharpOption<string> RequestEntry(string key);

        void AddEntry(string key, string value);

        void RemoveEntry(string key);
    }
}
