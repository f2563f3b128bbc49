/*
 * Decides whether to raise a notification for a SMART checksum alert, then renders and handles
 * that notification. checkTriggering gets the app state store and the event store. It takes the
 * newest "smart_checksum" or "smart_threshold_checksum" alert from the last 30 days and passes it
 * to ChecksumAlertTrigger. ChecksumAlertTrigger records the drive and display date in app state,
 * then SmartDriveChecker builds the TriggerInfo from the host's SMART drives. buildHtml fills the
 * embedded page template from that TriggerInfo, and handleAction stores the user's status choice.
 * Every step returns a Choice, and a DoNotTrigger in the second case stops the rest of the chain.
 */
using Addon.Interfaces.V5;
using AddOn.Interfaces.V1;
using FSharpx;
using IEventDataStoreAdapter.V3;
using IReaverAdapter.V5;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV5;
using static NotificationBase;

public static partial class SMARTInvalidChecksum {
    /// <summary>
    /// Null, empty and whitespace-only strings become DoNotTrigger with errMsg and no detail;
    /// anything else passes through unchanged. For example, "  " with "title_missing" yields
    /// DoNotTrigger("title_missing"), so a chain of binds stops at the first blank field.
    /// </summary>
    internal static FSharpChoice<string, ChoiceMessage> ValidateNonBlank(string str, string errMsg) {
        if (string.IsNullOrWhiteSpace(str)) {
            return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>(errMsg, null)));
        }
        return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(str);
    }

    [Serializable]
    public class SmartChecksumNotification : NotificationBase.ToolboxNotificationBase {
        /// <summary>
        /// SmartDriveChecker reads this helper to list SMART drives. The field is not readonly, so
        /// the constructor's DefaultHelper can be swapped after construction.
        /// </summary>
        internal TestInterfaces.IHelper mHelper;

        public SmartChecksumNotification() : base("SMART.Invalid.Checksum", 1) {
            mHelper = new TestInterfaces.DefaultHelper();
        }

        /// <summary>
        /// Inline SVG markup that buildHtml substitutes for the {{Status_Icon}} placeholder.
        /// </summary>
        private const string StatusIcon = "<svg class=\"status_icon\" version=\"1.1\" id=\"Layer_1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" x=\"0px\" y=\"0px\"\r\n            viewBox=\"0 0 48 48\" style=\"enable-background:new 0 0 48 48;\" xml:space=\"preserve\">\r\n            <style type=\"text/css\">\r\n            .st0{fill:#FFFFFF;}\r\n            .st1{fill-rule:evenodd;clip-rule:evenodd;fill:#FF9900;}\r\n            </style>\r\n            <circle class=\"st0\" cx=\"24\" cy=\"24\" r=\"23\"/>\r\n            <path id=\"warning-1\" class=\"st1\" d=\"M24,38.5c-1.4,0-2.5-1.1-2.5-2.5s1.1-2.5,2.5-2.5s2.5,1.1,2.5,2.5S25.4,38.5,24,38.5z M22,10h4\r\n            v20h-4V10z M24,0C10.7,0,0,10.7,0,24s10.7,24,24,24s24-10.7,24-24S37.3,0,24,0z\"/>\r\n            </svg>\r\n            ";

        /// <summary>
        /// Resources load in the order html, js, css, and then the Device, Diagnostics and Dismiss
        /// labels are translated. Each later load sits inside the previous bind, so it runs only if
        /// everything before it succeeded. The first missing resource or failed translation is
        /// returned as the result.
        /// </summary>
        public override FSharpChoice<string, ChoiceMessage> buildHtml(LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 @notification, Assembly assembly, TestInterfaces.TriggerInfo triggerInfo) {
            return Choice.bind<string, string, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<string, ChoiceMessage>>(html =>
                Choice.bind<string, string, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<string, ChoiceMessage>>(jsTemplate =>
                    Choice.bind<string, string, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<string, ChoiceMessage>>(css => {
                        // The script template receives this notification's id and version before
                        // it is inlined into the page.
                        string js = jsTemplate.Replace("{{id}}", notification.Id).Replace("{{version}}", notification.Version.ToString());
                        // The host locale language chooses both the label translations and the
                        // date format used below.
                        string language = loadParameters.reaverAdapter.GetLocale().language;
                        return Choice.bind<string, string, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<string, ChoiceMessage>>(deviceText =>
                            Choice.bind<string, string, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<string, ChoiceMessage>>(diagnosticsText =>
                                Choice.bind<string, string, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<string, ChoiceMessage>>(dismissText => {
                                    Tuple<string, string> devices;
                                    FSharpOption<string> deviceGuid = triggerInfo.DeviceGuid;
                                    // A GUID is present only when SmartDriveChecker found the
                                    // alerted drive among the current SMART drives. In that case
                                    // the device entry is a clickable link whose text is still the
                                    // {{DeviceName}} placeholder. Otherwise the entry is the plain
                                    // name and the GUID placeholder gets an empty string.
                                    if (deviceGuid != null) {
                                        // The GUID is backslash-escaped for embedding in the page
                                        // script. Backslashes are doubled first, then quotes are
                                        // escaped, so a quote in the GUID comes out as \' and a
                                        // backslash as \\.
                                        devices = Tuple.Create<string, string>("<a onclick=\"button_click('Device')\">{{DeviceName}}</a>", deviceGuid.Value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\""));
                                    } else {
                                        devices = Tuple.Create<string, string>(triggerInfo.DeviceName, "");
                                    }
                                    // {{ErrorDevices}} must be replaced before {{DeviceName}},
                                    // because the inserted link itself contains {{DeviceName}}.
                                    // Swapping those two calls would leave the placeholder visible
                                    // in the page. The {{javascript}} and {{css}} markers are
                                    // wrapped in comment syntax so the raw template stays valid.
                                    string page = html.Replace("/*{{javascript}}*/", js).Replace("/*{{css}}*/", css).Replace("{{RTL}}", textDirection(loadParameters)).Replace("{{Title}}", triggerInfo.Title).Replace("{{Body}}", triggerInfo.Body).Replace("{{ErrorDevices}}", devices.Item1).Replace("{{DeviceName}}", triggerInfo.DeviceName).Replace("{{Device}}", deviceText).Replace("{{Diagnostics}}", diagnosticsText).Replace("{{Status_Icon}}", StatusIcon);
                                    // ToLocalTime treats a value of Unspecified kind as UTC and
                                    // leaves a Local value unchanged. This is why the stored date
                                    // keeps its kind when it is parsed back.
                                    DateTime displayDate = triggerInfo.Date.ToLocalTime();
                                    // {{DeviceGuid}} receives the escaped GUID for the link, or an
                                    // empty string when there is no link.
                                    return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(page.Replace("{{Display_Date}}", displayDate.ToString(TestInterfaces.getDateTimeFormat(language))).Replace("{{Dismiss}}", dismissText).Replace("{{DeviceGuid}}", devices.Item2));
                                }), TranslateWithFallback("Dismiss", language, notification, assembly))
                            ), TranslateWithFallback("Diagnostics", language, notification, assembly))
                        ), TranslateWithFallback("Device", language, notification, assembly));
                    }), loadResource("Notification.css", assembly))
                ), loadResource("Notification.js", assembly))
            ), loadResource("Notification.html", assembly));
        }

        /// <summary>
        /// Posts a GetAdapters message to the shared ParameterStateV5 agent and waits for its
        /// reply. It returns None when no load parameters are stored, and the callers then skip
        /// logging. Each call makes a new round trip.
        /// </summary>
        private static FSharpOption<ILoggerAdapterV1> GetLogger() {
            return OptionModule.Map(FuncConvert.FromFunc<LoadParametersV5, ILoggerAdapterV1>(p => p.loggerAdapter), ParameterStateV5.PostAndReply(FuncConvert.FromFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>>, LoadParameterMsgsV5>(rc => LoadParameterMsgsV5.NewGetAdapters(rc)), null));
        }

        /// <summary>
        /// The fallback runs only when the first lookup fails with DoNotTrigger; any other failure
        /// case is returned unchanged. For language "de" and key "Device", it logs "warning:
        /// de_Device_missing" and an info line, then returns the English lookup. That English
        /// result may itself be a failure.
        /// </summary>
        private static FSharpChoice<string, ChoiceMessage> TranslateWithFallback(string key, string language, IToolboxCustomNotificationV5 notification, Assembly assembly) {
            FSharpChoice<string, ChoiceMessage> translation = GetTranslation(key, language, assembly);
            var failure = translation as FSharpChoice<string, ChoiceMessage>.Choice2Of2;
            if (failure != null && failure.Item is ChoiceMessage.DoNotTrigger) {
                string warning = string.Format("warning: {0}_{1}_missing", language, key);
                OptionModule.Iterate(FuncConvert.FromFunc<ILoggerAdapterV1, Unit>(logger => {
                    logger.Warn(notification.Id, notification.Version, warning);
                    return null;
                }), GetLogger());
                string info = string.Format("Attempting to retrieve default language: {0}", "en");
                OptionModule.Iterate(FuncConvert.FromFunc<ILoggerAdapterV1, Unit>(logger => {
                    logger.Info(notification.Id, notification.Version, info);
                    return null;
                }), GetLogger());
                return GetTranslation(key, "en", assembly);
            }
            return translation;
        }

        /// <summary>
        /// The app state is resolved first. The event store is optional, so it is converted to a
        /// Choice that fails with "event_datastore_missing" when absent.
        /// </summary>
        public override FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage> checkTriggering(LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 notification) {
            return Choice.bind<IAppStateDataStoreAdapterV1, TestInterfaces.TriggerInfo, ChoiceMessage>(FuncConvert.FromFunc<IAppStateDataStoreAdapterV1, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>>(appState =>
                Choice.bind<IEventDataStoreAdapterV3, TestInterfaces.TriggerInfo, ChoiceMessage>(FuncConvert.FromFunc<IEventDataStoreAdapterV3, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>>(eventStore => {
                    // Only events newer than 30 days before the current UTC time are read.
                    IEnumerable<SystemAlertV3> events = eventStore.GetSystemEvents(DateTime.UtcNow.Subtract(TimeSpan.FromDays(30.0)));
                    var alertTrigger = new ChecksumAlertTrigger(this, loadParameters, appState);
                    // Keys are lowercased before comparison, so "SMART_Checksum" also matches.
                    var isChecksumAlert = FuncConvert.FromFunc<SystemAlertV3, bool>(x => {
                        if (string.Equals(x.Alert.Key.ToLowerInvariant(), "smart_checksum")) {
                            return true;
                        }
                        return string.Equals(x.Alert.Key.ToLowerInvariant(), "smart_threshold_checksum");
                    });
                    // The comparer returns -1 when a is newer than b, so SortWith orders newest
                    // first and TryHead picks the latest alert. For example, ticks 200 sort before
                    // ticks 100.
                    var newestFirst = FuncConvert.FromFunc<SystemAlertV3, SystemAlertV3, int>((a, b) =>
                        (b.Alert.TimeStamp.Ticks < a.Alert.TimeStamp.Ticks) ? -1 : ((b.Alert.TimeStamp.Ticks > a.Alert.TimeStamp.Ticks) ? 1 : 0));
                    IEnumerable<SystemAlertV3> checksumAlerts = SeqModule.Filter(isChecksumAlert, events);
                    FSharpOption<SystemAlertV3> newest = SeqModule.TryHead(SeqModule.SortWith(newestFirst, checksumAlerts));
                    FSharpChoice<SystemAlertV3, ChoiceMessage> result;
                    if (newest != null) {
                        result = FSharpChoice<SystemAlertV3, ChoiceMessage>.NewChoice1Of2(newest.Value);
                    } else {
                        // With no matching alert in the window, the status that handleAction
                        // stored is removed. The stored GUID list and display date are left in
                        // place.
                        appState.RemoveEntry(TestInterfaces.statusKey);
                        result = FSharpChoice<SystemAlertV3, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("missing_checksum_error", null)));
                    }
                    // alertTrigger runs only when an alert was found; otherwise the DoNotTrigger
                    // above is returned as is.
                    return Choice.bind<SystemAlertV3, TestInterfaces.TriggerInfo, ChoiceMessage>(alertTrigger, result);
                }), OptionToChoice<ChoiceMessage, IEventDataStoreAdapterV3>(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("event_datastore_missing", null)), loadParameters.eventDataStoreAdapter))
            ), getAppstate(loadParameters));
        }

        /// <summary>
        /// Logs "SetAppstateValue: value" at info level and sends a telemetry action with the value
        /// as details. It uses the adapters from the shared ParameterStateV5, not the ones passed
        /// to handleAction, and does nothing when that state is empty.
        /// </summary>
        private static void TrackAppStateAction(IToolboxCustomNotificationV5 notification, string value) {
            AddonActionStrings action = AddonActionStrings.SetAppstateValue;
            FSharpOption<string> details = FSharpOption<string>.Some(value);
            OptionModule.Iterate(FuncConvert.FromFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>(tupledArg => {
                ITelemetryAdapterV1 telemetry = tupledArg.Item1;
                ILoggerAdapterV1 logger = tupledArg.Item2;
                string id = notification.Id;
                int version = notification.Version;
                logger.Info(id, version, string.Format("{0}: {1}", action.ToString(), value));
                telemetry.TrackAddonAction(id, version, action.ToString(), details, null);
                return null;
            }), OptionModule.Map(FuncConvert.FromFunc<LoadParametersV5, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(p => new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter)), ParameterStateV5.PostAndReply(FuncConvert.FromFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>>, LoadParameterMsgsV5>(rc => LoadParameterMsgsV5.NewGetAdapters(rc)), null)));
        }

        /// <summary>
        /// Event names are compared exactly and are case-sensitive. dismiss, archive and read each
        /// store a status under statusKey; dismiss also records a click. diagnostics and device
        /// only record a navigation click. Unknown events do nothing and still succeed, so this
        /// fails only when the app state store is unavailable.
        /// </summary>
        public override FSharpChoice<Unit, ChoiceMessage> handleAction(string notificationEvent, IEnumerable<Tuple<string, string>> arguments, LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 notification) {
            return Choice.bind<IAppStateDataStoreAdapterV1, Unit, ChoiceMessage>(FuncConvert.FromFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>>(appState => {
                if (string.Equals(notificationEvent, "dismiss")) {
                    loadParameters.telemetryAdapter.TrackClick("button_dismiss", "/notifications/details", FSharpOption<string>.Some(notification.Id), FSharpOption<int>.Some(notification.Version), "navigate", FSharpOption<string>.Some("/notifications/overview"), null);
                    TrackAppStateAction(notification, "dismissed");
                    appState.AddEntry(TestInterfaces.statusKey, "dismissed");
                } else if (string.Equals(notificationEvent, "archive")) {
                    TrackAppStateAction(notification, "archived");
                    appState.AddEntry(TestInterfaces.statusKey, "archived");
                } else if (string.Equals(notificationEvent, "read")) {
                    TrackAppStateAction(notification, "read");
                    appState.AddEntry(TestInterfaces.statusKey, "read");
                } else if (string.Equals(notificationEvent, "diagnostics")) {
                    loadParameters.telemetryAdapter.TrackClick("link_diagnostics", "/notifications/details", FSharpOption<string>.Some(notification.Id), FSharpOption<int>.Some(notification.Version), "navigate", FSharpOption<string>.Some("/diagnostics/system_scans"), null);
                } else if (string.Equals(notificationEvent, "device")) {
                    loadParameters.telemetryAdapter.TrackClick("link_device", "/notifications/details", FSharpOption<string>.Some(notification.Id), FSharpOption<int>.Some(notification.Version), "navigate", FSharpOption<string>.Some("/system_information/advanced"), null);
                }
                return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }), getAppstate(loadParameters));
        }
    }

    /// <summary>
    /// This is invoked with the newest checksum alert. A drive not yet reported is added to the
    /// stored GUID list and its alert time becomes the stored date to show; a drive reported
    /// before shows the stored date. The trigger is then built against the host's device tree.
    /// </summary>
    [Serializable]
    internal sealed class ChecksumAlertTrigger : FSharpFunc<SystemAlertV3, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>> {
        /// <summary>
        /// All three fields are captured when checkTriggering runs and are reused when the alert
        /// arrives.
        /// </summary>
        public SmartChecksumNotification notification;
        public LoadParametersV5 loadParameters;
        public IAppStateDataStoreAdapterV1 appState;

        internal ChecksumAlertTrigger(SmartChecksumNotification notification, LoadParametersV5 loadParameters, IAppStateDataStoreAdapterV1 appState) {
            this.notification = notification;
            this.loadParameters = loadParameters;
            this.appState = appState;
        }

        /// <summary>
        /// The GUID list is one ';'-joined string, matched exactly. With stored "A;B" and an alert
        /// for "C", the list becomes "A;B;C" and the alert time is saved in round-trip "o" format.
        /// A later alert for "B" shows the stored date instead.
        /// </summary>
        public override FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage> Invoke(SystemAlertV3 alert) {
            FSharpOption<string> guids = appState.RequestEntry(TestInterfaces.errorGuidListKey);
            FSharpOption<string> storedDate = appState.RequestEntry(TestInterfaces.displayDateKey);
            DateTime dateToShow;
            if (guids == null || Array.IndexOf(guids.Value.Split(';'), alert.Alert.DeviceGuid) < 0) {
                appState.AddEntry(TestInterfaces.errorGuidListKey, guids == null ? alert.Alert.DeviceGuid : guids.Value + ";" + alert.Alert.DeviceGuid);
                appState.AddEntry(TestInterfaces.displayDateKey, alert.Alert.TimeStamp.ToString("o"));
                dateToShow = alert.Alert.TimeStamp;
            } else if (storedDate != null) {
                // RoundtripKind restores the DateTimeKind written by "o", so buildHtml's
                // ToLocalTime converts correctly.
                dateToShow = DateTime.Parse(storedDate.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            } else {
                // The GUID is listed but no date is stored, so the alert's own time is shown and
                // nothing is written back.
                dateToShow = alert.Alert.TimeStamp;
            }
            // The device tree is fetched fresh from the host on each invocation.
            DeviceV5 root = loadParameters.reaverAdapter.GetDeviceTree();
            return new SmartDriveChecker { @this = notification, alert = alert, dateToShow = dateToShow }.Invoke(root);
        }
    }

    [Serializable]
    internal sealed class SmartDriveChecker : FSharpFunc<DeviceV5, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>> {
        public SmartChecksumNotification @this;
        public SystemAlertV3 alert;
        public DateTime dateToShow;

        public override FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage> Invoke(DeviceV5 device) {
            // The notification's helper lists the SMART drives found under the given root device.
            IEnumerable<DeviceV5> smartDrives = this.@this.mHelper.GetSMARTDrives(device);
            // Building the trigger is deferred; it runs only after drivesPresent succeeds.
            var buildTrigger = FuncConvert.FromFunc<Unit, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>>(_ => {
                FSharpOption<string> deviceGuid;
                // The GUID is kept only when it equals a current SMART drive's guid exactly.
                // Otherwise it is None, and buildHtml then shows the plain name without a link.
                if (SeqModule.Exists(FuncConvert.FromFunc<DeviceV5, bool>(x => string.Equals(x.guid, alert.Alert.DeviceGuid)), smartDrives)) {
                    deviceGuid = FSharpOption<string>.Some(alert.Alert.DeviceGuid);
                } else {
                    deviceGuid = null;
                }
                // Title, then message, then device name are checked in that order, so the reason
                // reported is the first blank one.
                return Choice.bind<string, TestInterfaces.TriggerInfo, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>>(title =>
                    Choice.bind<string, TestInterfaces.TriggerInfo, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>>(message =>
                        Choice.bind<string, TestInterfaces.TriggerInfo, ChoiceMessage>(FuncConvert.FromFunc<string, FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>>(deviceName =>
                            FSharpChoice<TestInterfaces.TriggerInfo, ChoiceMessage>.NewChoice1Of2(new TestInterfaces.TriggerInfo(title, message, deviceName, dateToShow, deviceGuid))
                        ), ValidateNonBlank(alert.Alert.DeviceName, "device_name_missing"))
                    ), ValidateNonBlank(alert.Alert.Message, "message_missing"))
                ), ValidateNonBlank(alert.Alert.Title, "title_missing"));
            });
            FSharpChoice<Unit, ChoiceMessage> drivesPresent;
            // With no SMART drives the notification does not trigger, even though
            // ChecksumAlertTrigger has already updated the app state.
            if (SeqModule.IsEmpty(smartDrives)) {
                drivesPresent = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("missing_smart_device", null)));
            } else {
                drivesPresent = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
            }
            return Choice.bind<Unit, TestInterfaces.TriggerInfo, ChoiceMessage>(buildTrigger, drivesPresent);
        }
    }
}
