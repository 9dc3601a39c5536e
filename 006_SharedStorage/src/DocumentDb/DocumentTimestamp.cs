/*
 * Immutable pair of a document id and its timestamp, returned by timestamp queries. It has value
 * equality on both fields.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentTimestamp
    {
        public string Id { get; }
        public string Timestamp { get; }

        public DocumentTimestamp(string id, string timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Uses the same 397 multiply-and-XOR scheme as DocumentMetadata, with 0 for a null field
        /// and wrapping overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Id?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (Timestamp?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DocumentTimestamp);
        }

        public override string ToString()
        {
            return "Id: " + Id + "; Timestamp: " + Timestamp;
        }

        protected bool Equals(DocumentTimestamp other)
        {
            return
                other != null &&
                string.Equals(Id, other.Id) &&
                string.Equals(Timestamp, other.Timestamp);
        }
    }
}
