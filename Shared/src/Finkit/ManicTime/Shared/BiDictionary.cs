using System.Collections;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A one-to-one map that can be read from either side.
    /// </summary>
    public class BiDictionary<TFirst, TSecond> : IEnumerable<KeyValuePair<TFirst, TSecond>>
    {
        private readonly Dictionary<TFirst, TSecond> _byFirst = new Dictionary<TFirst, TSecond>();
        private readonly Dictionary<TSecond, TFirst> _bySecond = new Dictionary<TSecond, TFirst>();

        public void Add(TFirst first, TSecond second)
        {
            // Each value may appear on its side only once; a duplicate makes Dictionary.Add throw.
            _byFirst.Add(first, second);
            _bySecond.Add(second, first);
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException, the same for both indexers.
        /// </summary>
        public TSecond this[TFirst first] => _byFirst[first];

        public TFirst this[TSecond second] => _bySecond[second];

        /// <summary>
        /// Enumerates in _byFirst order.
        /// </summary>
        public IEnumerator<KeyValuePair<TFirst, TSecond>> GetEnumerator() => _byFirst.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
