using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    public static class TopologicalSort
    {
        /// <summary>
        /// The items ordered so that each comes after the items it depends on; a cycle throws.
        /// </summary>
        public static T[] Sort<T>(IEnumerable<T> items, Func<T, IEnumerable<T>> getDependencies)
        {
            var result = new List<T>();
            // False while an item's dependencies are being visited, true once it is in result. A
            // null item can't be a key and throws.
            var state = new Dictionary<T, bool>();
            foreach (var item in items)
                Visit(item, getDependencies, state, result);
            return result.ToArray();
        }

        private static void Visit<T>(T item, Func<T, IEnumerable<T>> getDependencies, Dictionary<T, bool> state, List<T> result)
        {
            // A finished item is skipped, so an item listed twice or shared by several appears
            // once.
            if (state.TryGetValue(item, out var done))
            {
                // Still false means the item was reached again through its own dependencies.
                if (!done)
                    throw new InvalidOperationException($"Cyclic dependency at {item}.");
                return;
            }
            state[item] = false;
            // A null dependency list counts as none. Recursion goes as deep as the longest chain.
            foreach (var dependency in getDependencies(item) ?? Enumerable.Empty<T>())
                Visit(dependency, getDependencies, state, result);
            state[item] = true;
            result.Add(item);
        }
    }
}
