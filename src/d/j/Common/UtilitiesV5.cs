/*
 * Holds one process-wide F# mailbox agent that takes LoadParameterMsgsV5 messages and is started
 * by the static constructor the first time the class is used.
 */
using System.Diagnostics;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Unit = Microsoft.FSharp.Core.Unit;

namespace d.j.Common
{
    internal static class UtilitiesV5
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5> ParameterMailbox;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int MessageCount;

        static UtilitiesV5()
        {
            // Start both creates the agent and sets it running the MailboxLoop body; the null
            // argument is F# None, so no cancellation token is passed.
            FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5> mailboxProcessor = FSharpMailboxProcessor<Addon.Common.UtilitiesV5.LoadParameterMsgsV5>.Start(new Addon.Common.UtilitiesV5.MailboxLoop(), null);
            UtilitiesV5.ParameterMailbox = mailboxProcessor;
        }
    }
}
