/*
 * Compares items by a key that the delegate picks, so hash sets, dictionaries and Distinct treat
 * items with equal keys as one. The delegate runs again on every call.
 */
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// Items are equal when the keys taken from them are equal.
    /// </summary>
    public class KeyEqualityComparer<T, TKey> : IEqualityComparer<T>
    {
        private readonly Func<T, TKey> _getKey;

        public KeyEqualityComparer(Func<T, TKey> getKey)
        {
            _getKey = getKey;
        }

        public bool Equals(T x, T y)
        {
            return EqualityComparer<TKey>.Default.Equals(_getKey(x), _getKey(y));
        }

        public int GetHashCode(T obj)
        {
            var key = _getKey(obj);
            // A null key hashes to 0, which agrees with the default comparer treating two null
            // keys as equal.
            return key == null ? 0 : key.GetHashCode();
        }
    }
}
