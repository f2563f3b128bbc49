/*
 * Publishes one shared, empty ConditionBuilder through a public static property; the instance
 * itself is held by the internal class below.
 */
namespace Addon.Common
{
    public static partial class Condition
    {
        public static ConditionBuilder condition
        {
            get { return d.j.Common.Condition.SharedBuilder;}
        }

        public sealed class ConditionBuilder
        {
        }
    }
}

namespace d.j.Common
{
    internal static class Condition
    {
        /// <summary>
        /// Initialized once, so every read of the property returns this same object.
        /// </summary>
        internal static readonly Addon.Common.Condition.ConditionBuilder SharedBuilder = new Addon.Common.Condition.ConditionBuilder();
    }
}
