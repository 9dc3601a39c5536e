/*
 * Immutable snapshot of a stored document's id, key, index, owner, update time and timestamp, with
 * value equality over all six fields.
 */
using System;

namespace Shared.Storage.DocumentDb
{
    public class DocumentMetadata
    {
        public string Id { get; }
        public string Key { get; }
        public string Index { get; }
        public string Owner { get; }
        public DateTime UpdatedUtcTime { get; }
        public string Timestamp { get; }

        public DocumentMetadata(string id, string key, string index, string owner, DateTime updatedUtcTime, string timestamp)
        {
            Id = id;
            Key = key;
            Index = index;
            Owner = owner;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Returns a copy that differs only in id. Transactions use it to substitute the stored id
        /// found by a lookup.
        /// </summary>
        public DocumentMetadata WithId(string id)
        {
            return new DocumentMetadata(id, Key, Index, Owner, UpdatedUtcTime, Timestamp);
        }
            
        /// <summary>
        /// Combines the same six fields that Equals compares. Each step multiplies by 397 and XORs
        /// in the next field, and a null string contributes 0. The unchecked block lets overflow
        /// wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Id?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (Key?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Index?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Owner?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ UpdatedUtcTime.GetHashCode();
                hashCode = (hashCode * 397) ^ (Timestamp?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DocumentMetadata);
        }

        public override string ToString()
        {
            return $"Id: {Id}; Key: {Key}; Index: {Index}; Owner: {Owner}; UpdatedUtcTime: {UpdatedUtcTime} Timestamp: {Timestamp}";
        }

        /// <summary>
        /// String comparison is ordinal, and two nulls count as equal. DateTime equality compares
        /// ticks only, so two times that differ just in Kind are equal.
        /// </summary>
        protected bool Equals(DocumentMetadata other)
        {
            return
                other != null &&
                string.Equals(Id, other.Id) &&
                string.Equals(Key, other.Key) &&
                string.Equals(Index, other.Index) &&
                string.Equals(Owner, other.Owner) &&
                UpdatedUtcTime == other.UpdatedUtcTime &&
                string.Equals(Timestamp, other.Timestamp);
        }
    }
}
