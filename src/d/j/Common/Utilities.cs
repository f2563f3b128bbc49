/*
 * Holds one shared FSharpx EitherBuilder instance for internal code to use.
 */
using System.Security.Cryptography;

namespace d.j.Common
{
    internal static class Utilities
    {
        internal static readonly FSharpx.Choice.EitherBuilder Either = new FSharpx.Choice.EitherBuilder();
    }
}
