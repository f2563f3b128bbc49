using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
    public static class Utilities
    {
        /// <summary>
        /// Actions an add-on reports. The name of a case is the text that is logged and tracked.
        /// </summary>
        public enum AddonActionStrings
        {
            SetAppstateValue = 0
        }

        /// <summary>
        /// Why a step did not go on: an exception with its message, an action with an optional
        /// detail, or a reason not to trigger with an optional detail.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class ChoiceMessage
        {
            [DebuggerNonUserCode]
            internal ChoiceMessage()
            {
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
            public static ChoiceMessage NewDoNotTrigger(Tuple<string, FSharpOption<string>> item)
            {
                return new DoNotTrigger(item);
            }

            [Serializable]
            public class Except : ChoiceMessage
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Tuple<Exception, string> item;

                [DebuggerNonUserCode]
                internal Except(Tuple<Exception, string> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public Tuple<Exception, string> Item => this.item;
            }

            [Serializable]
            public class Action : ChoiceMessage
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Tuple<AddonActionStrings, FSharpOption<string>> item;

                [DebuggerNonUserCode]
                internal Action(Tuple<AddonActionStrings, FSharpOption<string>> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public Tuple<AddonActionStrings, FSharpOption<string>> Item => this.item;
            }

            [Serializable]
            public class DoNotTrigger : ChoiceMessage
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly Tuple<string, FSharpOption<string>> item;

                [DebuggerNonUserCode]
                internal DoNotTrigger(Tuple<string, FSharpOption<string>> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                public Tuple<string, FSharpOption<string>> Item => this.item;
            }
        }

        /// <summary>
        /// Some value gives Choice1Of2 value; None gives Choice2Of2 error.
        /// </summary>
        public static FSharpChoice<T, TError> OptionToChoice<TError, T>(TError error, FSharpOption<T> option)
        {
            if (option != null)
            {
                return FSharpChoice<T, TError>.NewChoice1Of2(option.Value);
            }
            return FSharpChoice<T, TError>.NewChoice2Of2(error);
        }
    }
}
