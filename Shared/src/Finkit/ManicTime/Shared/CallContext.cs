using System.Collections.Immutable;
using System.Threading;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Named values that flow with the logical call, into the tasks it starts.
    /// </summary>
    public static class CallContext
    {
        private static readonly AsyncLocal<ImmutableDictionary<string, object>> Data = new AsyncLocal<ImmutableDictionary<string, object>>();

        public static object LogicalGetData(string name)
        {
            return Data.Value != null && Data.Value.TryGetValue(name, out var value) ? value : null;
        }

        public static void LogicalSetData(string name, object value)
        {
            // The dictionary is replaced, never changed in place, so a value set in a started task
            // does not show in the caller or in sibling flows.
            Data.Value = (Data.Value ?? ImmutableDictionary<string, object>.Empty).SetItem(name, value);
        }

        public static void FreeNamedDataSlot(string name)
        {
            // Removing when nothing was ever set leaves the data null.
            Data.Value = Data.Value?.Remove(name);
        }
    }
}
