/*
 * Keeps the add-on's load parameters in an F# mailbox agent and offers two helpers for the host's
 * inputs. The agent's loop is a chain of function objects: MailboxLoop starts it with no
 * parameters, BuildParameterLoop delays a ParameterReceiver, which waits for one message and binds
 * it to a ParameterMessageHandler, and the handler builds the next round with the new state. The
 * state lives only in these objects' fields and is passed forward each round, so a Load must be
 * posted before GetAdapters can reply with Some. FlattenDeviceTreeV5 turns the hardware tree into
 * a list, and getAppstate turns a missing app state store into a DoNotTrigger reason.
 */
using System;
using System.Diagnostics;
using Addon.Interfaces.V5;
using IReaverAdapter.V5;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static class UtilitiesV5
    {
        /// <summary>
        /// The one parameter agent of the program, started by d.j.Common.UtilitiesV5.
        /// </summary>
        public static FSharpMailboxProcessor<LoadParameterMsgsV5> ParameterStateV5 => d.j.Common.UtilitiesV5.ParameterMailbox;

        /// <summary>
        /// The root device followed by every descendant at any depth, parents before children.
        /// </summary>
        public static FSharpList<DeviceV5> FlattenDeviceTreeV5(DeviceV5 root)
        {
            // Collect calls FlattenDeviceFunction on each child and joins the lists in child
            // order, so the walk is recursive and parents come first: a {pc} with child {bus},
            // whose child {controller} holds {deep}, gives [{pc}; {bus}; {controller}; {deep}]. A
            // null root throws NullReferenceException, and the recursion is as deep as the tree.
            return FSharpList<DeviceV5>.Cons(root, ListModule.OfSeq(SeqModule.Collect<DeviceV5, FSharpList<DeviceV5>, DeviceV5>(new FlattenDeviceFunction(), root.children)));
        }

        /// <summary>
        /// The app state store, or DoNotTrigger "appstate_datastore_missing" when the host gave
        /// none.
        /// </summary>
        public static FSharpChoice<AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1, ChoiceMessage> getAppstate(LoadParametersV5 loadParameters)
        {
            // A None store, which is null in F# options, gives the error case; the DoNotTrigger
            // value is built on every call, even when the store is present, because OptionToChoice
            // takes it as an argument.
            return OptionToChoice<ChoiceMessage, AddOn.Interfaces.V1.IAppStateDataStoreAdapterV1>(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("appstate_datastore_missing", null)), loadParameters.appStateDataStoreAdapter);
        }

        internal static FSharpAsync<Unit> BuildParameterLoop(FSharpMailboxProcessor<LoadParameterMsgsV5> inbox, FSharpOption<LoadParametersV5> parameters)
        {
            // Delay defers the work, so no Receive happens until the agent runs this round;
            // parameters is the state carried from the previous round, with null meaning None.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ParameterReceiver(inbox, parameters));
        }

        /// <summary>
        /// Load replaces the held parameters; GetAdapters replies with them, None before any Load.
        /// </summary>
        [Serializable]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class LoadParameterMsgsV5
        {
            [DebuggerNonUserCode]
            internal LoadParameterMsgsV5()
            {
            }

            /// <summary>
            /// The item is stored as given; a null item later becomes Some(null) in the handler,
            /// not None.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static LoadParameterMsgsV5 NewLoad(LoadParametersV5 item)
            {
                return new Load(item);
            }

            /// <summary>
            /// The reply channel comes from the caller, as PostAndReply or PostAndAsyncReply create
            /// one; the handler replies on it once per message.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static LoadParameterMsgsV5 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>> item)
            {
                return new GetAdapters(item);
            }

            [Serializable]
            public class Load : LoadParameterMsgsV5
            {
                /// <summary>
                /// The handler reads this field directly rather than through Item.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly LoadParametersV5 item;

                [DebuggerNonUserCode]
                internal Load(LoadParametersV5 item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                public LoadParametersV5 Item => this.item;
            }

            [Serializable]
            public class GetAdapters : LoadParameterMsgsV5
            {
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>> item;

                [DebuggerNonUserCode]
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>> item)
                {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV5>> Item => this.item;
            }
        }

        /// <summary>
        /// Lets SeqModule.Collect call FlattenDeviceTreeV5 on each child, which is what makes the
        /// flattening recurse.
        /// </summary>
        [Serializable]
        internal sealed class FlattenDeviceFunction : FSharpFunc<DeviceV5, FSharpList<DeviceV5>>
        {
            public override FSharpList<DeviceV5> Invoke(DeviceV5 device)
            {
                return FlattenDeviceTreeV5(device);
            }
        }

        /// <summary>
        /// The body of the parameter agent. It starts with no parameters.
        /// </summary>
        [Serializable]
        internal sealed class MailboxLoop : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV5>, FSharpAsync<Unit>>
        {
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV5> inbox)
            {
                // Starting from null means a GetAdapters that arrives before any Load is answered
                // with None.
                return BuildParameterLoop(inbox, null);
            }
        }

        [Serializable]
        internal sealed class ParameterReceiver : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Set only by the constructor; each round gets a fresh receiver holding that round's
            /// state.
            /// </summary>
            public FSharpMailboxProcessor<LoadParameterMsgsV5> inbox;

            public FSharpOption<LoadParametersV5> parameters;

            internal ParameterReceiver(FSharpMailboxProcessor<LoadParameterMsgsV5> inbox, FSharpOption<LoadParametersV5> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // A null timeout makes Receive wait without limit for the next message, which the
                // handler then gets together with this round's state.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgsV5, Unit>(this.inbox.Receive(null), new ParameterMessageHandler(this.inbox, this.parameters));
            }
        }

        /// <summary>
        /// Every branch re-enters the loop, so the agent keeps handling messages.
        /// </summary>
        [Serializable]
        internal sealed class ParameterMessageHandler : FSharpFunc<LoadParameterMsgsV5, FSharpAsync<Unit>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgsV5> inbox;

            public FSharpOption<LoadParametersV5> parameters;

            internal ParameterMessageHandler(FSharpMailboxProcessor<LoadParameterMsgsV5> inbox, FSharpOption<LoadParametersV5> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<Unit> Invoke(LoadParameterMsgsV5 message)
            {
                FSharpOption<LoadParametersV5> next;
                // Only the Load and GetAdapters cases are defined, so the else branch expects a
                // GetAdapters and any other subclass would fail the cast. Trace: Load p1, then
                // GetAdapters replies Some p1; Load p2 replaces it, and the next GetAdapters
                // replies Some p2.
                if (message is LoadParameterMsgsV5.Load)
                {
                    // A Load sends no reply; it only replaces the state, dropping the old
                    // parameters.
                    next = FSharpOption<LoadParametersV5>.Some(((LoadParameterMsgsV5.Load)message).item);
                }
                else
                {
                    ((LoadParameterMsgsV5.GetAdapters)message).item.Reply(this.parameters);
                    // Answering leaves the state as it was.
                    next = this.parameters;
                }
                // The next round is built with the chosen state, which is how the state survives
                // from one message to the next.
                return BuildParameterLoop(this.inbox, next);
            }
        }
    }
}
