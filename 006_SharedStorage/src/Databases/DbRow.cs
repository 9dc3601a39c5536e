/*
 * Holds one row of column values in order, with every Local or Utc DateTime relabelled as
 * Unspecified and its ticks kept. The explicit object[] cast returns the stored array itself.
 */
namespace Shared.Storage.Databases
{
    using Finkit.ManicTime.Shared;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class DbRow : IReadOnlyList<object>
    {
        private readonly object[] _values;
        
        public int Count
        {
            get { return _values.Length; }
        }

        public object this[int index]
        {
            get { return _values[index]; }
        }
        
        private DbRow(object[] values)
        {
            // The array is scanned first and copied only when some DateTime needs changing.
            // Otherwise the caller's array is kept, so later writes to it show through the row.
            _values = values.Any(IsLocalOrUtcDateTime) ? values.Select(v => IsLocalOrUtcDateTime(v) ? (object)DateTime.SpecifyKind((DateTime)v, DateTimeKind.Unspecified) : v).ToArray() : values;
        }

        /// <summary>
        /// True for a DateTime of Local or Utc kind, meaning a value that still needs to be made
        /// Unspecified.
        /// </summary>
        private static bool IsLocalOrUtcDateTime(object v)
        {
            return v is DateTime && ((DateTime)v).Kind != DateTimeKind.Unspecified;
        }
        
        public static DbRow Create(params object[] values)
        {
            return new DbRow(values);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return ((IEnumerable<object>)_values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns the internal array, not a copy, so writes to it change the row.
        /// </summary>
        public static explicit operator object[](DbRow row)
        {
            return row._values;
        }
    }
}
