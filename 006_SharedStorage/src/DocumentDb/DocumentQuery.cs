/*
 * Immutable filter by ids, keys, indexes, owners and timestamp, built by chaining With methods
 * from All. Each With method clones the query and sets one criterion, so an existing instance
 * never changes. An array criterion must hold 1 to 100 entries when it is given, and passing null
 * clears it.
 */
using System;

namespace Shared.Storage.DocumentDb
{
    public class DocumentQuery
    {
        /// <summary>
        /// All has every criterion null. It can be shared because the setters are private and only
        /// fresh clones are modified.
        /// </summary>
        public static readonly DocumentQuery All = new DocumentQuery();

        public string[] Ids { get; private set; }
        public string[] Keys { get; private set; }
        public string[] Indexes { get; private set; }
        public string[] Owners { get; private set; }
        public string Timestamp { get; private set; }

        /// <summary>
        /// Clone copies array references, not their contents, so an array passed to a With method
        /// must not be changed afterwards.
        /// </summary>
        private DocumentQuery Clone()
        {
            return new DocumentQuery
            {
                Ids = Ids,
                Keys = Keys,
                Indexes = Indexes,
                Owners = Owners,
                Timestamp = Timestamp
            };
        }

        public DocumentQuery WithIds(params string[] ids)
        {
            // For example, an empty array or one with 101 ids throws, while 100 ids or a null
            // array is accepted.
            if (ids != null && (ids.Length == 0 || ids.Length > 100))
            {
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {ids.Length}", nameof(ids));
            }

            var query = Clone();
            query.Ids = ids;
            return query;
        }

        public DocumentQuery WithKeys(params string[] keys)
        {
            if (keys != null && (keys.Length == 0 || keys.Length > 100))
            {
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {keys.Length}", nameof(keys));
            }

            var query = Clone();
            query.Keys = keys;
            return query;
        }

        /// <summary>
        /// No length check is needed because the array always has one entry. A null index becomes a
        /// one-element array holding null and does not clear the criterion.
        /// </summary>
        public DocumentQuery WithIndex(string index)
        {
            var query = Clone();
            query.Indexes = new[] { index };
            return query;
        }

        public DocumentQuery WithIndexes(params string[] indexes)
        {
            if (indexes != null && (indexes.Length == 0 || indexes.Length > 100))
            {
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {indexes.Length}", nameof(indexes));
            }

            var query = Clone();
            query.Indexes = indexes;
            return query;
        }

        public DocumentQuery WithOwner(string owner)
        {
            var query = Clone();
            query.Owners = new[] { owner };
            return query;
        }

        public DocumentQuery WithOwners(params string[] owners)
        {
            if (owners != null && (owners.Length == 0 || owners.Length > 100))
            {
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {owners.Length}", nameof(owners));
            }

            var query = Clone();
            query.Owners = owners;
            return query;
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            var query = Clone();
            query.Timestamp = timestamp;
            return query;
        }
    }
}
