// Stand-in for the host program's notification contracts (V3 to V5). The host can't be had
// here; only the members this add-on implements or calls are declared.
using System;
using System.Collections.Generic;
using AddOn.Interfaces.V1;
using IEventDataStoreAdapter.V3;
using IReaverAdapter.V5;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Addon.Interfaces.V3
{
    public enum ToolboxNotificationLevelV3
    {
        Success
    }

    public enum ToolboxNotificationStatusV3
    {
        Unread,
        Read,
        Dismissed,
        Deleted
    }
}

namespace Addon.Interfaces.V4
{
    public enum ToolboxNotificationCategoryV4
    {
        Default
    }
}

namespace Addon.Interfaces.V5
{
    using Addon.Interfaces.V3;
    using Addon.Interfaces.V4;

    public interface IToolboxCustomNotificationV5 : IDisposable
    {
        string Id { get; }

        int Version { get; }

        DateTime DisplayDate { get; }

        int Rank { get; }

        string Title { get; }

        string ShortDescription { get; }

        string ToastDescription { get; }

        string ToastTitle { get; }

        ToolboxNotificationLevelV3 Level { get; }

        ToolboxNotificationCategoryV4 Category { get; }

        ToolboxNotificationStatusV3 Status { get; }

        string HTML { get; }

        Tuple<bool, string> Load(LoadParametersV5 loadParameters);

        FSharpAsync<Unit> HandleCallbackAsync(string notificationEvent, IEnumerable<Tuple<string, string>> arguments);
    }

    /// <summary>
    /// The adapters the host hands to Load. A store the host does not have is None.
    /// </summary>
    public sealed class LoadParametersV5
    {
        public readonly IReaverAdapterV5 reaverAdapter;

        public readonly FSharpOption<IEventDataStoreAdapterV3> eventDataStoreAdapter;

        public readonly FSharpOption<IAppStateDataStoreAdapterV1> appStateDataStoreAdapter;

        public readonly ITelemetryAdapterV1 telemetryAdapter;

        public readonly ILoggerAdapterV1 loggerAdapter;

        public LoadParametersV5(IReaverAdapterV5 reaverAdapter, FSharpOption<IEventDataStoreAdapterV3> eventDataStoreAdapter, FSharpOption<IAppStateDataStoreAdapterV1> appStateDataStoreAdapter, ITelemetryAdapterV1 telemetryAdapter, ILoggerAdapterV1 loggerAdapter)
        {
            this.reaverAdapter = reaverAdapter;
            this.eventDataStoreAdapter = eventDataStoreAdapter;
            this.appStateDataStoreAdapter = appStateDataStoreAdapter;
            this.telemetryAdapter = telemetryAdapter;
            this.loggerAdapter = loggerAdapter;
        }
    }

    public class NotificationException : Exception
    {
        public IToolboxCustomNotificationV5 Notification { get; }

        public NotificationException(IToolboxCustomNotificationV5 notification, string message, FSharpOption<Exception> inner)
            : base(message, inner == null ? null : inner.Value)
        {
            Notification = notification;
        }
    }
}
