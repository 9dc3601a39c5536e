using System.Collections.Generic;
using System.Dynamic;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ExpandoObjectExtensions
    {
        /// <summary>
        /// Sets or replaces the named member and returns the same object, so calls chain.
        /// </summary>
        public static ExpandoObject AddOrUpdate(this ExpandoObject expando, string name, object value)
        {
            ((IDictionary<string, object>)expando)[name] = value;
            return expando;
        }
    }
}
