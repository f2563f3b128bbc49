/*
 * Builds a reusable base for toolbox notifications on top of two process-wide agents: a parameter
 * mailbox that holds the last LoadParametersV5 and a string-state agent that holds the last
 * StringStateRecord. Load first posts its parameters to the mailbox. It then chains
 * checkTriggering, buildHtml and StoreHtmlState, stopping at the first ChoiceMessage, and turns
 * that message into a (false, reason) tuple or a thrown NotificationException. The title,
 * description, date and HTML getters each make a blocking GetState request to the state agent, and
 * Status reads the app state store through the stored parameters. HandleCallbackAsync reads the
 * parameters back, runs handleAction, and sends any failure or exception to the error log and
 * telemetry. The remaining classes are small function objects for the agent loop, resource and
 * translation lookup, and curried string formatting.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using Addon.Interfaces.V4;
using Addon.Interfaces.V5;
using FSharpx.Control;
using static TestInterfaces;
using ChoiceMessage = Addon.Common.Utilities.ChoiceMessage;
using AddonActionStrings = Addon.Common.Utilities.AddonActionStrings;
using LoadParameterMsgsV5 = Addon.Common.UtilitiesV5.LoadParameterMsgsV5;

public static partial class NotificationBase
{
    /// <summary>
    /// A shared mailbox holds the last loaded parameters. Every notification built on this class
    /// reads the same instance.
    /// </summary>
    public static FSharpMailboxProcessor<LoadParameterMsgsV5> parameterState => SmartAlerts.AgentHolder.ParameterStateMailbox;

    /// <summary>
    /// A shared agent holds the last stored strings. A SetState from any notification replaces what
    /// all the others read.
    /// </summary>
    public static AutoCancelAgent<AddonStateMsgs> addonState => SmartAlerts.AgentHolder.AddonStateAgent;

    /// <summary>
    /// Ordinal field-by-field ordering after html has already been compared: title,
    /// shortDescription, toastDescription, toastTitle, then displayDate. The first nonzero result
    /// decides. Ordinal comparison makes the order independent of culture.
    /// </summary>
    internal static int CompareStateRecordsInvariant(StringStateRecord @this, StringStateRecord obj, Unit unitVar)
    {
        // Comparison resumes at title because CompareTo has already settled html. CompareOrdinal
        // treats null as less than any string and two nulls as equal, so a record with a null
        // title sorts before one with any title, even an empty one.
        int c = string.CompareOrdinal(@this.title, obj.title);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(@this.shortDescription, obj.shortDescription);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(@this.toastDescription, obj.toastDescription);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(@this.toastTitle, obj.toastTitle);
        if (c != 0)
        {
            return c;
        }
        // The date is reached only when all five strings tie, so it breaks ties and never
        // overrides a string difference.
        return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<DateTime>(LanguagePrimitives.GenericComparer, @this.displayDate, obj.displayDate);
    }

    /// <summary>
    /// Same order as CompareStateRecordsInvariant, except that the caller's comparer is used for
    /// the date.
    /// </summary>
    internal static int CompareStateRecordsWithComparer(IComparer comp, StringStateRecord @this, StringStateRecord objTemp, Unit unitVar)
    {
        // The string steps mirror CompareStateRecordsInvariant one for one. A change to the field
        // order has to be made in both methods, or CompareTo(object) and CompareTo(object,
        // IComparer) will order records differently.
        int c = string.CompareOrdinal(@this.title, objTemp.title);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(@this.shortDescription, objTemp.shortDescription);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(@this.toastDescription, objTemp.toastDescription);
        if (c != 0)
        {
            return c;
        }
        c = string.CompareOrdinal(@this.toastTitle, objTemp.toastTitle);
        if (c != 0)
        {
            return c;
        }
        // The IComparer passed to the structural CompareTo reaches only this DateTime comparison.
        // The strings above always compare ordinally, whatever comparer the caller supplies.
        return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<DateTime>(comp, @this.displayDate, objTemp.displayDate);
    }

    /// <summary>
    /// Folds every field into one value, starting from the date and ending with html. Each step
    /// adds a fixed constant, the field's hash and a shifted copy of the running value, with
    /// unchecked int wraparound. A null string contributes 0. Equal records give equal hashes
    /// because Equals compares exactly these fields.
    /// </summary>
    internal static int HashStateRecordWithComparer(IEqualityComparer comp, StringStateRecord @this, Unit unitVar)
    {
        // Each step computes -1640531527 + fieldHash + (h << 6) + (h >> 2) from the previous value
        // h. Traced for the first step: h is 0, both shifts give 0, so h becomes -1640531527 plus
        // the date's hash.
        int hashCode = 0;
        hashCode = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<DateTime>(comp, @this.displayDate) + ((hashCode << 6) + (hashCode >> 2)));
        // Strings ignore the comparer and use their own GetHashCode, while the date goes through
        // it. This matches Equals, which applies the comparer only to the date.
        hashCode = -1640531527 + ((@this.toastTitle != null ? @this.toastTitle.GetHashCode() : 0) + ((hashCode << 6) + (hashCode >> 2)));
        hashCode = -1640531527 + ((@this.toastDescription != null ? @this.toastDescription.GetHashCode() : 0) + ((hashCode << 6) + (hashCode >> 2)));
        hashCode = -1640531527 + ((@this.shortDescription != null ? @this.shortDescription.GetHashCode() : 0) + ((hashCode << 6) + (hashCode >> 2)));
        hashCode = -1640531527 + ((@this.title != null ? @this.title.GetHashCode() : 0) + ((hashCode << 6) + (hashCode >> 2)));
        // Html is folded in last, the reverse of the declaration order. Reordering these steps
        // changes the hash values produced but not which records count as equal.
        hashCode = -1640531527 + ((@this.html != null ? @this.html.GetHashCode() : 0) + ((hashCode << 6) + (hashCode >> 2)));
        return hashCode;
    }

    /// <summary>
    /// Builds one turn of the state agent's loop. It waits for a message, handles it, then recurses
    /// with the possibly new state. The state lives only in the strings argument passed along,
    /// never in a field that outlives a turn.
    /// </summary>
    internal static FSharpAsync<T> BuildAddonStateLoop<T>(FSharpMailboxProcessor<AddonStateMsgs> inbox, FSharpOption<StringStateRecord> strings)
    {
        // Delay postpones building the receive step until the async actually runs. Each turn is
        // therefore a fresh async value that captures the inbox and that turn's state, rather than
        // a nested call.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<T>(new AddonStateReceiver<T>(inbox, strings));
    }

    /// <summary>
    /// Only the exact language codes "ar" and "he", compared after lowercasing, give "rtl". Every
    /// other value gives "ltr", including a regional tag such as "he-IL" if the adapter returns
    /// one. The language must not be null, or ToLowerInvariant throws.
    /// </summary>
    public static string textDirection(LoadParametersV5 loadParameters)
    {
        // The locale is fetched from the adapter on every call and is not cached, so a locale
        // change is seen by the next call. ToLowerInvariant makes the test below ignore case, so
        // "AR" or "He" also give rtl.
        string language = loadParameters.reaverAdapter.GetLocale().language.ToLowerInvariant();
        if (string.Equals(language, "ar") || string.Equals(language, "he"))
        {
            return "rtl";
        }
        return "ltr";
    }

    /// <summary>
    /// The first manifest resource name accepted by ResourceNameMatcher is read. If none matches,
    /// the result is a DoNotTrigger message "failure_missing_resource" carrying the requested name,
    /// so the notification is skipped instead of throwing.
    /// </summary>
    public static FSharpChoice<string, ChoiceMessage> loadResource(string resourceName, Assembly assembly)
    {
        // Reading right to left: GetManifestResourceNames lists the embedded names, TryFind keeps
        // the first one the matcher accepts, Map reads that resource's text through
        // ResourceReader, and OptionToChoice turns a None into the failure message. The
        // DoNotTrigger value is built on every call, even when the resource is found. For example,
        // asking for "Translations.json" accepts any manifest name ending in that text, whatever
        // prefix it has.
        return Addon.Common.Utilities.OptionToChoice<ChoiceMessage, string>(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("failure_missing_resource", FSharpOption<string>.Some(resourceName))), OptionModule.Map<string, string>(new ResourceReader(assembly), ArrayModule.TryFind<string>(new ResourceNameMatcher(resourceName), assembly.GetManifestResourceNames())));
    }

    /// <summary>
    /// Reads a resource by its exact manifest name. StreamReader decodes UTF-8 unless a byte order
    /// mark says otherwise. A name that does not exist gives a null stream, which StreamReader
    /// rejects with ArgumentNullException, so loadResource only passes names taken from
    /// GetManifestResourceNames. Disposing the reader also disposes the stream.
    /// </summary>
    public static string readResource(string resource, Assembly assembly)
    {
        using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The text of the key under the language, lowercased, in Translations.json. A language or key
    /// that is absent gives DoNotTrigger "failure_missing_translation" carrying the key.
    /// </summary>
    public static FSharpChoice<string, ChoiceMessage> GetTranslation(string key, string language, Assembly assembly)
    {
        // Choice.bind runs the lookup only when the file was found. A missing Translations.json
        // passes its failure_missing_resource message through unchanged, so the caller sees that
        // reason rather than failure_missing_translation. The file is read and parsed again on
        // every call.
        return FSharpx.Choice.bind<string, string, ChoiceMessage>(new TranslationLookup(key, language), loadResource("Translations.json", assembly));
    }

    /// <summary>
    /// Precondition: result must be Choice2Of2. The cast below throws InvalidCastException on a
    /// success value, and the only caller checks this first. Except goes to exception telemetry and
    /// the error log. Action and DoNotTrigger go to the log and to action telemetry, with no extra
    /// properties.
    /// </summary>
    internal static void ReportHandleActionResult(FSharpFunc<string, Unit> logger, FSharpFunc<string, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, Unit>>> telemetryAction, FSharpFunc<Exception, FSharpFunc<string, Unit>> telemetryException, FSharpChoice<Unit, ChoiceMessage> result, Unit unitVar)
    {
        var choice = (FSharpChoice<Unit, ChoiceMessage>.Choice2Of2)result;
        ChoiceMessage message = choice.Item;
        if (message is ChoiceMessage.Except)
        {
            var except = (ChoiceMessage.Except)message;
            string text = except.Item.Item2;
            Exception exception = except.Item.Item1;
            // Exception telemetry gets the raw exception and its message. The log line gets
            // "message: exception text including stack".
            FSharpFunc<Exception, string>.InvokeFast<Unit>(telemetryException, exception, text);
            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
            logger.Invoke(FSharpFunc<string, string>.InvokeFast<string>(new ExceptionStringPartial(format), text, exception.ToString()));
        }
        else if (message is ChoiceMessage.Action)
        {
            var action = (ChoiceMessage.Action)message;
            FSharpOption<string> detail = action.Item.Item2;
            AddonActionStrings actionString = action.Item.Item1;
            // Enum.ToString gives the case name, so an action without detail logs just
            // "SetAppstateValue".
            if (detail == null)
            {
                logger.Invoke(actionString.ToString());
            }
            else
            {
                FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                // ActionStringPartial only forwards its two arguments, so detail "d" logs as
                // "SetAppstateValue: d".
                logger.Invoke(FSharpFunc<string, string>.InvokeFast<string>(new ActionStringPartial(format), actionString.ToString(), detail.Value));
            }
            // Action telemetry is sent whether or not a detail exists. The detail option passes
            // through unchanged, and the properties map is always None.
            FSharpFunc<string, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Unit>(telemetryAction, actionString.ToString(), detail, null);
        }
        else
        {
            var doNotTrigger = (ChoiceMessage.DoNotTrigger)message;
            string reason = doNotTrigger.Item.Item1;
            FSharpOption<string> detail = doNotTrigger.Item.Item2;
            if (detail == null)
            {
                // Without a detail the reason code is logged on its own.
                logger.Invoke(reason);
            }
            else
            {
                // This branch uses "%s : %s", with a space before the colon, unlike the other log
                // lines. For example, reason "r" and detail "d" log as "r : d".
                FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s : %s"));
                logger.Invoke(FSharpFunc<string, string>.InvokeFast<string>(new ResultStringPartial(format), reason, detail.Value));
            }
            // The skip reason is sent as the telemetry action name. Skips and real actions share
            // one telemetry call and differ only in their text.
            FSharpFunc<string, FSharpOption<string>>.InvokeFast<FSharpOption<FSharpMap<string, string>>, Unit>(telemetryAction, reason, detail, null);
        }
    }

    /// <summary>
    /// Immutable set of strings shown for one notification. Equality, ordering and hashing all
    /// cover all six fields, so two records match only when every text and the date agree.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class StringStateRecord : IEquatable<StringStateRecord>, IStructuralEquatable, IComparable<StringStateRecord>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// Rendered notification body. It is compared before every other field in CompareTo, Equals
        /// and the first step of the equality chain.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string html;

        /// <summary>
        /// Also copied into toastTitle when StoreHtmlState builds the record.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string title;

        /// <summary>
        /// Also copied into toastDescription when StoreHtmlState builds the record.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string shortDescription;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string toastDescription;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string toastTitle;

        /// <summary>
        /// Taken from TriggerInfo.Date. The DisplayDate getter returns it once a record is stored.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DateTime displayDate;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string Html => html;

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string Title => title;

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public string ShortDescription => shortDescription;

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public string ToastDescription => toastDescription;

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public string ToastTitle => toastTitle;

        [CompilationMapping(SourceConstructFlags.Field, 5)]
        public DateTime DisplayDate => displayDate;

        /// <summary>
        /// No field is checked, so any string may be null and is stored as given. Within this file,
        /// StoreHtmlState is the only code that builds records.
        /// </summary>
        public StringStateRecord(string html, string title, string shortDescription, string toastDescription, string toastTitle, DateTime displayDate)
        {
            this.html = html;
            this.title = title;
            this.shortDescription = shortDescription;
            this.toastDescription = toastDescription;
            this.toastTitle = toastTitle;
            this.displayDate = displayDate;
        }

        public override string ToString()
        {
            // %+A prints the record with its field names using F# structured formatting, which is
            // useful in logs and the debugger.
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<StringStateRecord, string>, Unit, string, string, StringStateRecord>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Records sort by html first, ordinally, then by the remaining fields. A null argument
        /// sorts before any record.
        /// </summary>
        public int CompareTo(StringStateRecord obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    // Html decides first. Only on a tie does CompareStateRecordsInvariant go
                    // through the other five fields.
                    int c = string.CompareOrdinal(html, obj.html);
                    if (c < 0)
                    {
                        return c;
                    }
                    else
                    {
                        if (c > 0)
                        {
                            return c;
                        }
                        return NotificationBase.CompareStateRecordsInvariant(this, obj, null);
                    }
                }
                else
                {
                    // A record compared with null returns 1, so in ascending order null comes
                    // before every record.
                    return 1;
                }
            }
            else
            {
                if (obj != null)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// A non-record argument makes the cast throw InvalidCastException; null is treated as a
        /// null record.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((StringStateRecord)obj);
        }

        /// <summary>
        /// The structural comparison entry point used by F# generic comparison. It follows the same
        /// order as CompareTo but hands the caller's comparer down for the date.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            // The cast throws InvalidCastException for an object of another type. Null stays null
            // and takes the branch below.
            StringStateRecord objTemp = (StringStateRecord)obj;
            if (this != null)
            {
                if (objTemp != null)
                {
                    int c = string.CompareOrdinal(html, objTemp.html);
                    if (c < 0)
                    {
                        return c;
                    }
                    else
                    {
                        if (c > 0)
                        {
                            return c;
                        }
                        return NotificationBase.CompareStateRecordsWithComparer(comp, this, objTemp, null);
                    }
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (objTemp != null)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The comparer is used only for the date; strings always use their own GetHashCode.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                // The comparer is passed down so structural hashing and structural equality treat
                // the date the same way.
                return NotificationBase.HashStateRecordWithComparer(comp, this, null);
            }
            else
            {
                return 0;
            }
        }

        public sealed override int GetHashCode()
        {
            // Uses F#'s generic equality comparer, so plain GetHashCode agrees with the structural
            // form used by F# collections.
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Strings are compared with ordinal string.Equals in field order, and the comparer applies
        /// only to the date. An object of another type is never equal.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                StringStateRecord objTemp = obj as StringStateRecord;
                if (objTemp != null)
                {
                    // string.Equals(string, string) is ordinal and case-sensitive, and two nulls
                    // compare equal. The checks stop at the first field that differs.
                    if (string.Equals(html, objTemp.html))
                    {
                        if (string.Equals(title, objTemp.title))
                        {
                            if (string.Equals(shortDescription, objTemp.shortDescription))
                            {
                                if (string.Equals(toastDescription, objTemp.toastDescription))
                                {
                                    if (string.Equals(toastTitle, objTemp.toastTitle))
                                    {
                                        // This is the only place the supplied comparer is used.
                                        return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<DateTime>(comp, displayDate, objTemp.displayDate);
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return obj == null;
            }
        }

        /// <summary>
        /// Used through IEquatable, for example by dictionaries and HashSet. It differs from the
        /// comparer form only in using F# equivalence-relation equality for the date.
        /// </summary>
        public bool Equals(StringStateRecord obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    if (string.Equals(html, obj.html))
                    {
                        if (string.Equals(title, obj.title))
                        {
                            if (string.Equals(shortDescription, obj.shortDescription))
                            {
                                if (string.Equals(toastDescription, obj.toastDescription))
                                {
                                    if (string.Equals(toastTitle, obj.toastTitle))
                                    {
                                        // All five strings matched, so the date alone decides
                                        // equality.
                                        return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<DateTime>(displayDate, obj.displayDate);
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return obj == null;
            }
        }

        /// <summary>
        /// Any non-record, including null, is unequal; otherwise this defers to the typed Equals.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            StringStateRecord objTemp = obj as StringStateRecord;
            if (objTemp != null)
            {
                return Equals(objTemp);
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Messages for the state agent. SetState replaces the stored record. GetState asks for the
    /// current record as an option on its reply channel.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class AddonStateMsgs : IEquatable<AddonStateMsgs>, IStructuralEquatable
    {
        /// <summary>
        /// The internal constructor keeps the cases closed to SetState and GetState. Code outside
        /// the assembly creates messages only through NewSetState and NewGetState.
        /// </summary>
        [DebuggerNonUserCode]
        internal AddonStateMsgs()
        {
        }

        /// <summary>
        /// Called by StoreHtmlState after buildHtml succeeds. The agent replaces its record with
        /// this one.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static AddonStateMsgs NewSetState(StringStateRecord item)
        {
            return new SetState(item);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsSetState
        {
            get
            {
                return this is SetState;
            }
        }

        /// <summary>
        /// Each getter's request class wraps the reply channel that PostAndReply creates into this
        /// case.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static AddonStateMsgs NewGetState(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> item)
        {
            return new GetState(item);
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsGetState
        {
            get
            {
                return this is GetState;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public int Tag
        {
            get
            {
                // The tag is 0 for SetState and 1 for GetState, and the equality code below relies
                // on these values.
                return (this is GetState) ? 1 : 0;
            }
        }

        [SpecialName]
        [DebuggerNonUserCode]
        internal object __DebugDisplay()
        {
            // Backs the DebuggerDisplay attribute, so a debugger shows the message in F# formatted
            // form.
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<AddonStateMsgs, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<AddonStateMsgs, string>, Unit, string, string, AddonStateMsgs>("%+A")).Invoke(this);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hashCode = 0;
                if (this is SetState)
                {
                    var setState = (SetState)this;
                    hashCode = 0;
                    // The case tag seeds the hash, so SetState and GetState with similar payloads
                    // still hash differently.
                    hashCode = (-1640531527 + setState.item.GetHashCode(comp) + ((hashCode << 6) + (hashCode >> 2)));
                    return hashCode;
                }
                else
                {
                    var getState = (GetState)this;
                    // Traced with h = 1: (1 << 6) + (1 >> 2) is 64 + 0, so the result is
                    // -1640531527 + channelHash + 64. The SetState branch starts from 0 and adds
                    // no shift term.
                    hashCode = 1;
                    hashCode = (-1640531527 + LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, getState.item) + ((hashCode << 6) + (hashCode >> 2)));
                    return hashCode;
                }
            }
            else
            {
                return 0;
            }
        }

        public sealed override int GetHashCode()
        {
            return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                AddonStateMsgs objTemp = obj as AddonStateMsgs;
                if (objTemp != null)
                {
                    // Messages of different cases are never equal. Matching tags are then compared
                    // by their payload.
                    int tag = (this is GetState) ? 1 : 0;
                    int objTag = (objTemp is GetState) ? 1 : 0;
                    if (tag == objTag)
                    {
                        if (this is SetState)
                        {
                            var setState = (SetState)this;
                            var setState2 = (SetState)objTemp;
                            // Delegates to the record's comparer-aware Equals, so the comparer
                            // reaches the record's date.
                            return setState.item.Equals(setState2.item, comp);
                        }
                        else
                        {
                            var getState = (GetState)this;
                            var getState2 = (GetState)objTemp;
                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, getState.item, getState2.item);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return obj == null;
            }
        }

        public bool Equals(AddonStateMsgs obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int tag = (this is GetState) ? 1 : 0;
                    int objTag = (obj is GetState) ? 1 : 0;
                    if (tag == objTag)
                    {
                        if (!(this is SetState))
                        {
                            var getState = (AddonStateMsgs.GetState)this;
                            var getState2 = (GetState)obj;
                            // Two GetState messages are compared by their reply channels through
                            // F# generic equality.
                            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(getState.item, getState2.item);
                        }
                        else
                        {
                            var setState = (AddonStateMsgs.SetState)this;
                            var setState2 = (SetState)obj;
                            // Uses the record's typed Equals, which compares all six fields.
                            return setState.item.Equals(setState2.item);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return obj == null;
            }
        }

        public sealed override bool Equals(object obj)
        {
            AddonStateMsgs objTemp = obj as AddonStateMsgs;
            if (objTemp != null)
            {
                return Equals(objTemp);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Carries the complete record to store. The agent keeps the same reference and does not
        /// copy it.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(SetStateDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class SetState : AddonStateMsgs
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly StringStateRecord item;

            [DebuggerNonUserCode]
            internal SetState(StringStateRecord item)
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            [DebuggerNonUserCode]
            public StringStateRecord Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// Carries only a reply channel. The agent answers with the record it holds, or None before
        /// the first SetState.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(GetStateDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class GetState : AddonStateMsgs
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> item;

            [DebuggerNonUserCode]
            internal GetState(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> item)
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows the SetState payload as Item when the message is inspected.
        /// </summary>
        [SpecialName]
        internal class SetStateDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal AddonStateMsgs.SetState _obj;

            [DebuggerNonUserCode]
            public SetStateDebugView(AddonStateMsgs.SetState obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            [DebuggerNonUserCode]
            public StringStateRecord Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows the GetState reply channel as Item.
        /// </summary>
        [SpecialName]
        internal class GetStateDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal AddonStateMsgs.GetState _obj;

            [DebuggerNonUserCode]
            public GetStateDebugView(AddonStateMsgs.GetState obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }
    }

    /// <summary>
    /// Has the shape of a mailbox processor body: it is given the inbox and returns the loop that
    /// runs for the agent's lifetime.
    /// </summary>
    [Serializable]
    internal sealed class AddonStateLoopFunction : FSharpFunc<FSharpMailboxProcessor<AddonStateMsgs>, FSharpAsync<Unit>>
    {
        [DebuggerNonUserCode]
        internal AddonStateLoopFunction()
        {
        }

        public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<AddonStateMsgs> inbox)
        {
            // The loop starts with no state (None). Until a SetState arrives, every GetState
            // replies None, and the getters fall back to empty strings or the current time.
            return NotificationBase.BuildAddonStateLoop<Unit>(inbox, null);
        }
    }

    /// <summary>
    /// Continuation that runs after each Receive. It decides the next state and starts the next
    /// turn.
    /// </summary>
    [Serializable]
    internal sealed class AddonStateMessageHandler<T> : FSharpFunc<AddonStateMsgs, FSharpAsync<T>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpMailboxProcessor<AddonStateMsgs> inbox;

        /// <summary>
        /// State for this turn only. It is None until the first SetState and is replaced, never
        /// merged.
        /// </summary>
        public FSharpOption<StringStateRecord> strings;

        [DebuggerNonUserCode]
        internal AddonStateMessageHandler(FSharpMailboxProcessor<AddonStateMsgs> inbox, FSharpOption<StringStateRecord> strings)
        {
            this.inbox = inbox;
            this.strings = strings;
        }

        /// <summary>
        /// SetState replaces the held record outright; the last one posted wins. GetState replies
        /// with the current record and keeps it. Every branch must end by re-entering the loop, or
        /// the agent stops handling messages.
        /// </summary>
        public override FSharpAsync<T> Invoke(AddonStateMsgs message)
        {
            FSharpOption<StringStateRecord> nextStrings;
            if (message is AddonStateMsgs.SetState)
            {
                AddonStateMsgs.SetState setState = (AddonStateMsgs.SetState)message;
                // The previous record is dropped whole. No field of it carries over into the new
                // state.
                nextStrings = FSharpOption<StringStateRecord>.Some(setState.item);
            }
            else
            {
                AddonStateMsgs.GetState getState = (AddonStateMsgs.GetState)message;
                FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> replyChannel = getState.item;
                // The reply must be sent on every GetState. PostAndReply callers block until it
                // arrives.
                replyChannel.Reply(this.strings);
                nextStrings = this.strings;
            }
            // Passing nextStrings into a new loop is the only way state moves from one turn to the
            // next.
            return NotificationBase.BuildAddonStateLoop<T>(this.inbox, nextStrings);
        }
    }

    /// <summary>
    /// One receive step, built on demand by Delay inside BuildAddonStateLoop.
    /// </summary>
    [Serializable]
    internal sealed class AddonStateReceiver<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpMailboxProcessor<AddonStateMsgs> inbox;

        public FSharpOption<StringStateRecord> strings;

        [DebuggerNonUserCode]
        internal AddonStateReceiver(FSharpMailboxProcessor<AddonStateMsgs> inbox, FSharpOption<StringStateRecord> strings)
        {
            this.inbox = inbox;
            this.strings = strings;
        }

        public override FSharpAsync<T> Invoke(Unit unitVar)
        {
            // Receive(null) waits for a message with no timeout. Bind then hands it to a handler
            // that carries the same inbox and this turn's state.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<AddonStateMsgs, T>(this.inbox.Receive(null), new AddonStateMessageHandler<T>(this.inbox, this.strings));
        }
    }

    /// <summary>
    /// Last step of a curried formatter. Invoke passes its argument straight to the wrapped
    /// function and adds no behavior.
    /// </summary>
    [Serializable]
    internal sealed class ForwardStringFunction : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunction;

        [DebuggerNonUserCode]
        internal ForwardStringFunction(FSharpFunc<string, string> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override string Invoke(string value)
        {
            return innerFunction.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the int argument of a curried formatter and wraps the remaining string step in a
    /// ForwardStringFunction.
    /// </summary>
    [Serializable]
    internal sealed class IntToStringFunction : FSharpFunc<int, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<int, FSharpFunc<string, string>> innerFunction;

        [DebuggerNonUserCode]
        internal IntToStringFunction(FSharpFunc<int, FSharpFunc<string, string>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<string, string> Invoke(int value)
        {
            FSharpFunc<string, string> next = innerFunction.Invoke(value);
            return new ForwardStringFunction(next);
        }
    }

    /// <summary>
    /// Applies the first string argument of a curried formatter and wraps the rest in an
    /// IntToStringFunction.
    /// </summary>
    [Serializable]
    internal sealed class StringToIntFunction : FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>> innerFunction;

        [DebuggerNonUserCode]
        internal StringToIntFunction(FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<int, FSharpFunc<string, string>> Invoke(string value)
        {
            FSharpFunc<int, FSharpFunc<string, string>> next = innerFunction.Invoke(value);
            return new IntToStringFunction(next);
        }
    }

    /// <summary>
    /// Adapts readResource to a one-argument function for OptionModule.Map in loadResource, closing
    /// over the assembly to read from.
    /// </summary>
    [Serializable]
    internal sealed class ResourceReader : FSharpFunc<string, string>
    {
        public Assembly assembly;

        [DebuggerNonUserCode]
        internal ResourceReader(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public override string Invoke(string resource)
        {
            return NotificationBase.readResource(resource, assembly);
        }
    }

    [Serializable]
    internal sealed partial class ResourceNameMatcher : FSharpFunc<string, bool>
    {
        public string resourceName;

        [DebuggerNonUserCode]
        internal ResourceNameMatcher(string resourceName)
        {
            this.resourceName = resourceName;
        }

        /// <summary>
        /// Any manifest name ending in this text matches under ordinal comparison. For example,
        /// both "Res.a.html" and "Res.xa.html" end with "a.html", and loadResource takes whichever
        /// comes first in the array.
        /// </summary>
        public override bool Invoke(string name)
        {
            return name.EndsWith(resourceName, StringComparison.Ordinal);
        }
    }

    [Serializable]
    internal sealed class TranslationLookup : FSharpFunc<string, FSharpChoice<string, ChoiceMessage>>
    {
        public string key;

        public string language;

        [DebuggerNonUserCode]
        internal TranslationLookup(string key, string language)
        {
            this.key = key;
            this.language = language;
        }

        public override FSharpChoice<string, ChoiceMessage> Invoke(string json)
        {
            // Malformed JSON makes JsonDocument.Parse throw JsonException rather than return a
            // failure value. The using block disposes the parsed document when the lookup ends.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement texts;
                JsonElement text;
                // Only the language is lowercased; the key must match exactly because
                // TryGetProperty is case-sensitive. For example, language "EN" and key "title"
                // read root["en"]["title"]. TryGetProperty throws InvalidOperationException if the
                // root or the language entry is not a JSON object.
                if (document.RootElement.TryGetProperty(language.ToLowerInvariant(), out texts) && texts.TryGetProperty(key, out text))
                {
                    // GetString returns a new string before the document is disposed. It returns
                    // null for a JSON null and throws for a value that is not a string.
                    return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(text.GetString());
                }
            }
            return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("failure_missing_translation", FSharpOption<string>.Some(key))));
        }
    }

    [Serializable]
    public abstract partial class ToolboxNotificationBase : IToolboxCustomNotificationV5
    {
        /// <summary>
        /// Exposed as Id. Every log line and action telemetry entry from callbacks is tagged with
        /// it.
        /// </summary>
        internal string id;

        /// <summary>
        /// Exposed as Version and paired with the id in logs and telemetry.
        /// </summary>
        internal int version;

        /// <summary>
        /// Only the identity is stored here. All shown text and status come from the shared agents,
        /// not from instance fields.
        /// </summary>
        public ToolboxNotificationBase(string id, int version)
        {
            this.id = id;
            this.version = version;
        }

        /// <summary>
        /// Decides whether to show. A success value must carry the TriggerInfo that is later passed
        /// to buildHtml.
        /// </summary>
        public abstract FSharpChoice<TriggerInfo, ChoiceMessage> checkTriggering(LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 notification);

        /// <summary>
        /// Called for each callback event with the parameters read back from the shared mailbox. A
        /// failure result is logged and tracked; a success is silent.
        /// </summary>
        public abstract FSharpChoice<Unit, ChoiceMessage> handleAction(string notificationEvent, IEnumerable<Tuple<string, string>> arguments, LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 notification);

        /// <summary>
        /// Returns the finished HTML, or a ChoiceMessage that stops Load. On success, the HTML is
        /// stored with the TriggerInfo's text.
        /// </summary>
        public abstract FSharpChoice<string, ChoiceMessage> buildHtml(LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 notification, Assembly assembly, TriggerInfo triggerInfo);

        string IToolboxCustomNotificationV5.Id => this.id;

        int IToolboxCustomNotificationV5.Version => this.version;

        /// <summary>
        /// Each getter below makes a blocking round trip to the state agent. The distinct request
        /// classes all build the same GetState message and differ only in name.
        /// </summary>
        DateTime IToolboxCustomNotificationV5.DisplayDate
        {
            get
            {
                // A null timeout means the call waits as long as the agent takes to reply.
                FSharpOption<StringStateRecord> stringStateRecord = NotificationBase.addonState.PostAndReply<FSharpOption<StringStateRecord>>(new DisplayDateRequest(), null);
                if (stringStateRecord != null)
                {
                    return stringStateRecord.Value.displayDate;
                }
                else
                {
                    // With no stored state, the date is the current UTC time, so it changes on
                    // each read until SetState arrives.
                    return DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Rank, Level and Category are fixed for every notification derived from this base.
        /// </summary>
        int IToolboxCustomNotificationV5.Rank => 216;

        string IToolboxCustomNotificationV5.Title
        {
            get
            {
                // Returns an empty string before any SetState. A stored null title is returned as
                // null.
                FSharpOption<StringStateRecord> stringStateRecord = NotificationBase.addonState.PostAndReply<FSharpOption<StringStateRecord>>(new TitleRequest(), null);
                if (stringStateRecord != null)
                {
                    return stringStateRecord.Value.title;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        string IToolboxCustomNotificationV5.ShortDescription
        {
            get
            {
                // Each property is a separate round trip. A SetState that lands between two reads
                // means the two values can come from different records.
                FSharpOption<StringStateRecord> stringStateRecord = NotificationBase.addonState.PostAndReply<FSharpOption<StringStateRecord>>(new ShortDescriptionRequest(), null);
                if (stringStateRecord != null)
                {
                    return stringStateRecord.Value.shortDescription;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        string IToolboxCustomNotificationV5.ToastDescription
        {
            get
            {
                FSharpOption<StringStateRecord> stringStateRecord = NotificationBase.addonState.PostAndReply<FSharpOption<StringStateRecord>>(new ToastDescriptionRequest(), null);
                if (stringStateRecord != null)
                {
                    return stringStateRecord.Value.toastDescription;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        string IToolboxCustomNotificationV5.ToastTitle
        {
            get
            {
                FSharpOption<StringStateRecord> stringStateRecord = NotificationBase.addonState.PostAndReply<FSharpOption<StringStateRecord>>(new ToastTitleRequest(), null);
                if (stringStateRecord != null)
                {
                    return stringStateRecord.Value.toastTitle;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        ToolboxNotificationLevelV3 IToolboxCustomNotificationV5.Level => ToolboxNotificationLevelV3.Success;

        ToolboxNotificationCategoryV4 IToolboxCustomNotificationV5.Category => ToolboxNotificationCategoryV4.Default;

        /// <summary>
        /// Status is read from the app state store under a fixed key for this notification. A
        /// missing parameter set, store or entry, and the value "unread", all give Unread. "read"
        /// gives Read and "dismissed" gives Dismissed. Any other stored value gives Deleted.
        /// Matching is ordinal and case-sensitive.
        /// </summary>
        ToolboxNotificationStatusV3 IToolboxCustomNotificationV5.Status
        {
            get
            {
                // Status reads the load parameters, not the string state. It therefore answers
                // from the app state store even when the notification never triggered, as long as
                // some Load has posted parameters.
                FSharpOption<LoadParametersV5> parameters = NotificationBase.parameterState.PostAndReply<FSharpOption<LoadParametersV5>>(new AdaptersRequest(), null);
                if (parameters != null)
                {
                    FSharpOption<IAppStateDataStoreAdapterV1> adapter = parameters.Value.appStateDataStoreAdapter;
                    if (adapter != null)
                    {
                        // None here means the store holds no entry under the key.
                        FSharpOption<string> status = adapter.Value.RequestEntry(statusKey);
                        if (status == null || string.Equals(status.Value, "unread"))
                        {
                            return ToolboxNotificationStatusV3.Unread;
                        }
                        if (string.Equals(status.Value, "read"))
                        {
                            return ToolboxNotificationStatusV3.Read;
                        }
                        else
                        {
                            if (string.Equals(status.Value, "dismissed"))
                            {
                                return ToolboxNotificationStatusV3.Dismissed;
                            }
                            else
                            {
                                return ToolboxNotificationStatusV3.Deleted;
                            }
                        }
                    }
                    // Parameters without an app state store also count as Unread.
                    return ToolboxNotificationStatusV3.Unread;
                }
                else
                {
                    return ToolboxNotificationStatusV3.Unread;
                }
            }
        }

        string IToolboxCustomNotificationV5.HTML
        {
            get
            {
                FSharpOption<StringStateRecord> stringStateRecord = NotificationBase.addonState.PostAndReply<FSharpOption<StringStateRecord>>(new HtmlRequest(), null);
                // Returns an empty string before any SetState, so the host never receives HTML
                // from an earlier process run.
                if (stringStateRecord == null)
                {
                    return string.Empty;
                }
                else
                {
                    return stringStateRecord.Value.html;
                }
            }
        }

        /// <summary>
        /// Returns (true, "") when the notification should show, and (false, reason) when it should
        /// not. Failures are thrown as NotificationException instead of being returned.
        /// </summary>
        Tuple<bool, string> IToolboxCustomNotificationV5.Load(LoadParametersV5 loadParameters)
        {
            // The load parameters are posted before triggering is checked, so later callbacks and
            // the Status getter can read them back from the parameter mailbox. This holds even
            // when the notification does not trigger.
            NotificationBase.parameterState.Post(LoadParameterMsgsV5.NewLoad(loadParameters));
            // The same object viewed through the interface. This is what subclasses and
            // NotificationException receive.
            IToolboxCustomNotificationV5 notification = this;
            Tuple<bool, string> result;
            try
            {
                // If checkTriggering fails, its ChoiceMessage is returned as is. If it succeeds,
                // the TriggerInfo goes on to buildHtml and then to the state store, and the first
                // failure short-circuits the rest.
                FSharpChoice<Unit, ChoiceMessage> outcome = FSharpx.Choice.bind<TriggerInfo, Unit, ChoiceMessage>(new TriggerCheckContinuation(this, loadParameters, notification), this.checkTriggering(loadParameters, notification));
                if (outcome is FSharpChoice<Unit, ChoiceMessage>.Choice2Of2)
                {
                    var choice = (FSharpChoice<Unit, ChoiceMessage>.Choice2Of2)outcome;
                    ChoiceMessage item = choice.Item;
                    if (item is ChoiceMessage.Except)
                    {
                        var except = (ChoiceMessage.Except)item;
                        string message = except.Item.Item2;
                        Exception inner = except.Item.Item1;
                        // The Except payload becomes a thrown exception whose inner exception is
                        // the original. The catch below rethrows it unchanged.
                        throw new NotificationException(notification, message, FSharpOption<Exception>.Some(inner));
                    }
                    else if (item is ChoiceMessage.Action)
                    {
                        var action = (ChoiceMessage.Action)item;
                        FSharpOption<string> detail = action.Item.Item2;
                        AddonActionStrings actionString = action.Item.Item1;
                        if (detail != null)
                        {
                            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                            // A result of false means the notification is not shown, and the
                            // string says why. For example, an action with detail "x" yields
                            // "<action>: x".
                            result = new Tuple<bool, string>(false, FSharpFunc<string, string>.InvokeFast<string>(new FormatStringPartial(format), actionString.ToString(), detail.Value));
                        }
                        else
                        {
                            // Without a detail the reason is just the action's case name, for
                            // example "SetAppstateValue".
                            result = new Tuple<bool, string>(false, actionString.ToString());
                        }
                    }
                    else
                    {
                        // DoNotTrigger carries a reason code plus an optional detail. With a
                        // detail, the text becomes "reason: detail". For example, a missing
                        // resource named "a.html" gives "failure_missing_resource: a.html".
                        var doNotTrigger = (ChoiceMessage.DoNotTrigger)item;
                        string reason = doNotTrigger.Item.Item1;
                        FSharpOption<string> detail = doNotTrigger.Item.Item2;
                        if (detail == null)
                        {
                            // The reason code is returned bare, for example
                            // "failure_missing_translation".
                            result = new Tuple<bool, string>(false, reason);
                        }
                        else
                        {
                            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"));
                            // FormatStringFunction only forwards its arguments, so this is plain
                            // "%s: %s" formatting of reason and detail.
                            result = new Tuple<bool, string>(false, FSharpFunc<string, string>.InvokeFast<string>(new FormatStringFunction(format), reason, detail.Value));
                        }
                    }
                }
                else
                {
                    // Success is only reported after StoreHtmlState has posted the strings, so the
                    // title, description and HTML getters have state to read.
                    result = new Tuple<bool, string>(true, "");
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown as non-Exception objects arrive wrapped in
                // RuntimeWrappedException; unwrapping first lets the NotificationException test
                // below see the real type.
                Exception e = (ex is RuntimeWrappedException) ? (Exception)((RuntimeWrappedException)ex).WrappedException : ex;
                // A NotificationException, including the one thrown above for an Except result, is
                // rethrown unchanged so it is never wrapped twice. Any other exception becomes a
                // NotificationException carrying its message and the original as inner exception.
                if (e is NotificationException)
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
                else
                {
                    // The message comes from the unwrapped exception, so the text of a
                    // non-Exception throw is preserved.
                    throw new NotificationException(notification, e.Message, FSharpOption<Exception>.Some(e));
                }
            }
            return result;
        }

        /// <summary>
        /// The work is delayed, so nothing runs, not even the parameter lookup, until the returned
        /// async is started.
        /// </summary>
        FSharpAsync<Unit> IToolboxCustomNotificationV5.HandleCallbackAsync(string notificationEvent, IEnumerable<Tuple<string, string>> arguments)
        {
            // HandleCallbackWorkflow captures this notification, the event and the arguments. The
            // caller decides when and where the async runs.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new HandleCallbackWorkflow(this, notificationEvent, arguments));
        }

        /// <summary>
        /// The parameter mailbox is shared by every notification and started once per program run,
        /// so disposing one notification leaves it running for the others.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }

    /// <summary>
    /// Turns the reply channel created by PostAndReply into a GetState message for the DisplayDate
    /// getter. The request classes below follow the same pattern.
    /// </summary>
    [Serializable]
    internal sealed class DisplayDateRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>>, AddonStateMsgs>
    {
        [DebuggerNonUserCode]
        internal DisplayDateRequest()
        {
        }

        public override AddonStateMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> rc)
        {
            return AddonStateMsgs.NewGetState(rc);
        }
    }

    /// <summary>
    /// GetState request for the Title getter.
    /// </summary>
    [Serializable]
    internal sealed class TitleRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>>, AddonStateMsgs>
    {
        [DebuggerNonUserCode]
        internal TitleRequest()
        {
        }

        public override AddonStateMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> rc)
        {
            return AddonStateMsgs.NewGetState(rc);
        }
    }

    /// <summary>
    /// GetState request for the ShortDescription getter.
    /// </summary>
    [Serializable]
    internal sealed class ShortDescriptionRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>>, AddonStateMsgs>
    {
        [DebuggerNonUserCode]
        internal ShortDescriptionRequest()
        {
        }

        public override AddonStateMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> rc)
        {
            return AddonStateMsgs.NewGetState(rc);
        }
    }

    /// <summary>
    /// GetState request for the ToastDescription getter.
    /// </summary>
    [Serializable]
    internal sealed class ToastDescriptionRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>>, AddonStateMsgs>
    {
        [DebuggerNonUserCode]
        internal ToastDescriptionRequest()
        {
        }

        public override AddonStateMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> rc)
        {
            return AddonStateMsgs.NewGetState(rc);
        }
    }

    /// <summary>
    /// GetState request for the ToastTitle getter.
    /// </summary>
    [Serializable]
    internal sealed class ToastTitleRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>>, AddonStateMsgs>
    {
        [DebuggerNonUserCode]
        internal ToastTitleRequest()
        {
        }

        public override AddonStateMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> rc)
        {
            return AddonStateMsgs.NewGetState(rc);
        }
    }

    /// <summary>
    /// Asks the parameter mailbox for the last posted LoadParametersV5. Status uses it to reach the
    /// app state store.
    /// </summary>
    [Serializable]
    internal sealed class AdaptersRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>>, LoadParameterMsgsV5>
    {
        [DebuggerNonUserCode]
        internal AdaptersRequest()
        {
        }

        public override LoadParameterMsgsV5 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>> rc)
        {
            return LoadParameterMsgsV5.NewGetAdapters(rc);
        }
    }

    /// <summary>
    /// GetState request for the HTML getter.
    /// </summary>
    [Serializable]
    internal sealed class HtmlRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>>, AddonStateMsgs>
    {
        [DebuggerNonUserCode]
        internal HtmlRequest()
        {
        }

        public override AddonStateMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<StringStateRecord>> rc)
        {
            return AddonStateMsgs.NewGetState(rc);
        }
    }

    /// <summary>
    /// Final step of Load's chain. It runs only when both checkTriggering and buildHtml succeeded,
    /// and it never fails.
    /// </summary>
    [Serializable]
    internal sealed class StoreHtmlState : FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public TriggerInfo triggerInfo;

        [DebuggerNonUserCode]
        internal StoreHtmlState(TriggerInfo triggerInfo)
        {
            this.triggerInfo = triggerInfo;
        }

        public override FSharpChoice<Unit, ChoiceMessage> Invoke(string html)
        {
            // The record takes its title from triggerInfo.Title for both title and toastTitle, and
            // its description from triggerInfo.Body for both the short and toast
            // descriptions. Argument order must follow the constructor: html, title,
            // shortDescription, toastDescription, toastTitle, date.
            NotificationBase.addonState.Post(AddonStateMsgs.NewSetState(new StringStateRecord(html, triggerInfo.Title, triggerInfo.Body, triggerInfo.Body, triggerInfo.Title, triggerInfo.Date)));
            // Posting is fire-and-forget, so this success result does not wait for the agent to
            // apply the new state.
            return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
        }
    }

    [Serializable]
    internal sealed partial class TriggerCheckContinuation : FSharpFunc<TriggerInfo, FSharpChoice<Unit, ChoiceMessage>>
    {
        /// <summary>
        /// The notification whose buildHtml is called.
        /// </summary>
        public ToolboxNotificationBase @this;

        public LoadParametersV5 loadParameters;

        public IToolboxCustomNotificationV5 notification;

        [DebuggerNonUserCode]
        internal TriggerCheckContinuation(ToolboxNotificationBase @this, LoadParametersV5 loadParameters, IToolboxCustomNotificationV5 notification)
        {
            this.@this = @this;
            this.loadParameters = loadParameters;
            this.notification = notification;
        }

        public override FSharpChoice<Unit, ChoiceMessage> Invoke(TriggerInfo triggerInfo)
        {
            // Resources are looked up in the assembly that contains this code, not the caller's.
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // A buildHtml failure passes straight back to Load. Only a success string reaches
            // StoreHtmlState.
            return FSharpx.Choice.bind<string, Unit, ChoiceMessage>(new StoreHtmlState(triggerInfo), this.@this.buildHtml(this.loadParameters, this.notification, executingAssembly, triggerInfo));
        }
    }

    /// <summary>
    /// Inner step of the "%s: %s" formatter used for DoNotTrigger results in Load. It forwards the
    /// detail string.
    /// </summary>
    [Serializable]
    internal sealed class PrefixedStringFunction : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunction;

        [DebuggerNonUserCode]
        internal PrefixedStringFunction(FSharpFunc<string, string> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override string Invoke(string value)
        {
            return innerFunction.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the reason to the formatter and wraps the step that takes the detail.
    /// </summary>
    [Serializable]
    internal sealed class FormatStringFunction : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> innerFunction;

        [DebuggerNonUserCode]
        internal FormatStringFunction(FSharpFunc<string, FSharpFunc<string, string>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = innerFunction.Invoke(value);
            return new PrefixedStringFunction(next);
        }
    }

    /// <summary>
    /// Inner step of the "%s: %s" formatter used for Action results in Load. It forwards the detail
    /// string.
    /// </summary>
    [Serializable]
    internal sealed class StringFunctionWrapper : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunction;

        [DebuggerNonUserCode]
        internal StringFunctionWrapper(FSharpFunc<string, string> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override string Invoke(string value)
        {
            return innerFunction.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the action name and wraps the step that takes the detail.
    /// </summary>
    [Serializable]
    internal sealed class FormatStringPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> innerFunction;

        [DebuggerNonUserCode]
        internal FormatStringPartial(FSharpFunc<string, FSharpFunc<string, string>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = innerFunction.Invoke(value);
            return new StringFunctionWrapper(next);
        }
    }

    /// <summary>
    /// Builds the same GetAdapters message as AdaptersRequest. HandleCallbackWorkflow uses it to
    /// get the parameters for a callback.
    /// </summary>
    [Serializable]
    internal sealed class LoadAdaptersRequest : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>>, LoadParameterMsgsV5>
    {
        [DebuggerNonUserCode]
        internal LoadAdaptersRequest()
        {
        }

        public override LoadParameterMsgsV5 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>> rc)
        {
            return LoadParameterMsgsV5.NewGetAdapters(rc);
        }
    }

    /// <summary>
    /// Sends each log line to the error channel, tagged with the notification's id and version.
    /// </summary>
    [Serializable]
    internal sealed class ErrorLogFunction : FSharpFunc<string, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public ILoggerAdapterV1 loggerAdapter;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string notificationId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int notificationVersion;

        [DebuggerNonUserCode]
        internal ErrorLogFunction(ILoggerAdapterV1 loggerAdapter, string notificationId, int notificationVersion)
        {
            this.loggerAdapter = loggerAdapter;
            this.notificationId = notificationId;
            this.notificationVersion = notificationVersion;
        }

        public override Unit Invoke(string message)
        {
            // Every line goes out at error level, including ordinary skip reasons and action
            // names.
            loggerAdapter.Error(notificationId, notificationVersion, message);
            return null;
        }
    }

    /// <summary>
    /// Forwards an action name, optional detail and optional properties to telemetry under this
    /// notification's id and version.
    /// </summary>
    [Serializable]
    internal sealed class TrackActionFunction : OptimizedClosures.FSharpFunc<string, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public ITelemetryAdapterV1 telemetryAdapter;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string notificationId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int notificationVersion;

        [DebuggerNonUserCode]
        internal TrackActionFunction(ITelemetryAdapterV1 telemetryAdapter, string notificationId, int notificationVersion)
        {
            this.telemetryAdapter = telemetryAdapter;
            this.notificationId = notificationId;
            this.notificationVersion = notificationVersion;
        }

        public override Unit Invoke(string action, FSharpOption<string> detail, FSharpOption<FSharpMap<string, string>> properties)
        {
            // Properties pass through as given. ReportHandleActionResult always passes None.
            telemetryAdapter.TrackAddonAction(notificationId, notificationVersion, action, detail, properties);
            return null;
        }
    }

    /// <summary>
    /// Tracks an exception with a message. Unlike logs and action telemetry, it carries no
    /// notification id or version.
    /// </summary>
    [Serializable]
    internal sealed class TrackExceptionFunction : OptimizedClosures.FSharpFunc<Exception, string, Unit>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public ITelemetryAdapterV1 telemetryAdapter;

        [DebuggerNonUserCode]
        internal TrackExceptionFunction(ITelemetryAdapterV1 telemetryAdapter)
        {
            this.telemetryAdapter = telemetryAdapter;
        }

        public override Unit Invoke(Exception exception, string message)
        {
            telemetryAdapter.TrackException(exception, message);
            return null;
        }
    }

    [Serializable]
    internal sealed partial class HandleActionContinuation : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        /// <summary>
        /// The notification whose handleAction is run.
        /// </summary>
        public ToolboxNotificationBase @this;

        public string notificationEvent;

        public IEnumerable<Tuple<string, string>> arguments;

        public IToolboxCustomNotificationV5 notification;

        public LoadParametersV5 loadParameters;

        public FSharpFunc<string, Unit> logger;

        public FSharpFunc<string, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, Unit>>> telemetryAction;

        public FSharpFunc<Exception, FSharpFunc<string, Unit>> telemetryException;

        [DebuggerNonUserCode]
        internal HandleActionContinuation(ToolboxNotificationBase @this, string notificationEvent, IEnumerable<Tuple<string, string>> arguments, IToolboxCustomNotificationV5 notification, LoadParametersV5 loadParameters, FSharpFunc<string, Unit> logger, FSharpFunc<string, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, Unit>>> telemetryAction, FSharpFunc<Exception, FSharpFunc<string, Unit>> telemetryException)
        {
            this.@this = @this;
            this.notificationEvent = notificationEvent;
            this.arguments = arguments;
            this.notification = notification;
            this.loadParameters = loadParameters;
            this.logger = logger;
            this.telemetryAction = telemetryAction;
            this.telemetryException = telemetryException;
        }

        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            // The parameters are whatever Load was posted last to the shared mailbox, possibly by
            // another notification. handleAction runs synchronously once this async starts.
            FSharpChoice<Unit, ChoiceMessage> outcome = this.@this.handleAction(this.notificationEvent, this.arguments, this.loadParameters, this.notification);
            // Only failures are reported; a successful action is neither logged nor sent to
            // telemetry.
            if (outcome is FSharpChoice<Unit, ChoiceMessage>.Choice2Of2)
            {
                NotificationBase.ReportHandleActionResult(this.logger, this.telemetryAction, this.telemetryException, outcome, null);
            }
            // Zero is the async that completes at once with unit.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    /// <summary>
    /// The with-handler for the callback workflow. It reports the exception and completes normally
    /// instead of rethrowing it.
    /// </summary>
    [Serializable]
    internal sealed class HandleCallbackExceptionHandler : FSharpFunc<Exception, FSharpAsync<Unit>>
    {
        public FSharpFunc<string, Unit> logger;

        public FSharpFunc<Exception, FSharpFunc<string, Unit>> telemetryException;

        [DebuggerNonUserCode]
        internal HandleCallbackExceptionHandler(FSharpFunc<string, Unit> logger, FSharpFunc<Exception, FSharpFunc<string, Unit>> telemetryException)
        {
            this.logger = logger;
            this.telemetryException = telemetryException;
        }

        public override FSharpAsync<Unit> Invoke(Exception exception)
        {
            // The log line is "handlecallbackasync_exception: " followed by the full exception
            // text. Telemetry gets the same fixed code as its message.
            this.logger.Invoke(PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("handlecallbackasync_exception: %s")).Invoke(exception.ToString()));
            // InvokeFast calls the two-argument closure directly, without a partial application
            // step.
            FSharpFunc<Exception, string>.InvokeFast<Unit>(this.telemetryException, exception, "handlecallbackasync_exception");
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    [Serializable]
    internal sealed partial class HandleCallbackWorkflow : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public ToolboxNotificationBase @this;

        public string notificationEvent;

        public IEnumerable<Tuple<string, string>> arguments;

        [DebuggerNonUserCode]
        internal HandleCallbackWorkflow(ToolboxNotificationBase @this, string notificationEvent, IEnumerable<Tuple<string, string>> arguments)
        {
            this.@this = @this;
            this.notificationEvent = notificationEvent;
            this.arguments = arguments;
        }

        /// <summary>
        /// Parameters come from the shared mailbox rather than the caller. If Load never posted
        /// any, the callback does nothing at all: no logging and no telemetry.
        /// </summary>
        public override FSharpAsync<Unit> Invoke(Unit unitVar)
        {
            IToolboxCustomNotificationV5 notification = this.@this;
            // This PostAndReply blocks the thread running the async until the parameter mailbox
            // replies.
            FSharpOption<LoadParametersV5> parameters = NotificationBase.parameterState.PostAndReply<FSharpOption<LoadParametersV5>>(new LoadAdaptersRequest(), null);
            if (parameters != null)
            {
                LoadParametersV5 loadParameters = parameters.Value;
                // Log and telemetry entries are tagged with this notification's Id and Version, so
                // they can be told apart from other add-ons on the same adapters.
                FSharpFunc<string, Unit> logger = new ErrorLogFunction(loadParameters.loggerAdapter, notification.Id, notification.Version);
                FSharpFunc<string, FSharpFunc<FSharpOption<string>, FSharpFunc<FSharpOption<FSharpMap<string, string>>, Unit>>> telemetryAction = new TrackActionFunction(loadParameters.telemetryAdapter, notification.Id, notification.Version);
                FSharpFunc<Exception, FSharpFunc<string, Unit>> telemetryException = new TrackExceptionFunction(loadParameters.telemetryAdapter);
                // Any exception from handleAction, or from reporting its result, is caught here.
                // It is logged and tracked instead of escaping the async workflow, so the callback
                // always completes normally.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.TryWith<Unit>(ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new HandleActionContinuation(this.@this, this.notificationEvent, this.arguments, notification, loadParameters, logger, telemetryAction, telemetryException)), new HandleCallbackExceptionHandler(logger, telemetryException));
            }
            // With no parameters there is no logger or telemetry to use, so the workflow completes
            // at once.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    /// <summary>
    /// Inner step of the "%s : %s" formatter for DoNotTrigger log lines. It forwards the detail.
    /// </summary>
    [Serializable]
    internal sealed class ResultStringWrapper : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunction;

        [DebuggerNonUserCode]
        internal ResultStringWrapper(FSharpFunc<string, string> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override string Invoke(string value)
        {
            return innerFunction.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the reason for ReportHandleActionResult's DoNotTrigger log line and wraps the step
    /// that takes the detail.
    /// </summary>
    [Serializable]
    internal sealed class ResultStringPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> innerFunction;

        [DebuggerNonUserCode]
        internal ResultStringPartial(FSharpFunc<string, FSharpFunc<string, string>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = innerFunction.Invoke(value);
            return new ResultStringWrapper(next);
        }
    }

    /// <summary>
    /// Inner step of the "%s: %s" formatter for Action log lines. It forwards the detail.
    /// </summary>
    [Serializable]
    internal sealed class ActionStringWrapper : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunction;

        [DebuggerNonUserCode]
        internal ActionStringWrapper(FSharpFunc<string, string> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override string Invoke(string value)
        {
            return innerFunction.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the action name for ReportHandleActionResult's Action log line and wraps the step
    /// that takes the detail.
    /// </summary>
    [Serializable]
    internal sealed class ActionStringPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> innerFunction;

        [DebuggerNonUserCode]
        internal ActionStringPartial(FSharpFunc<string, FSharpFunc<string, string>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = innerFunction.Invoke(value);
            return new ActionStringWrapper(next);
        }
    }

    /// <summary>
    /// Inner step of the "%s: %s" formatter for exception log lines. It forwards the exception
    /// text.
    /// </summary>
    [Serializable]
    internal sealed class ExceptionStringWrapper : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> innerFunction;

        [DebuggerNonUserCode]
        internal ExceptionStringWrapper(FSharpFunc<string, string> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override string Invoke(string value)
        {
            return innerFunction.Invoke(value);
        }
    }

    /// <summary>
    /// Applies the exception's message and wraps the step that takes exception.ToString().
    /// </summary>
    [Serializable]
    internal sealed class ExceptionStringPartial : FSharpFunc<string, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, string>> innerFunction;

        [DebuggerNonUserCode]
        internal ExceptionStringPartial(FSharpFunc<string, FSharpFunc<string, string>> innerFunction)
        {
            this.innerFunction = innerFunction;
        }

        public override FSharpFunc<string, string> Invoke(string value)
        {
            FSharpFunc<string, string> next = innerFunction.Invoke(value);
            return new ExceptionStringWrapper(next);
        }
    }
}
