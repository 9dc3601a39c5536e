/*
 * Describes how a document type T maps onto stored metadata: which properties or delegates supply
 * the id, key, index, owner, timestamp and update time, whether one string property carries the
 * whole content, and which properties are kept out of JSON. Every setter copies the configuration
 * through Clone and changes only the copy, so calls chain fluently and the instance they were
 * called on keeps its settings. Each SetComputed method refuses a delegate when the matching
 * property is already set, and SetKey, SetIndex, SetOwner and SetTimestamp likewise refuse when
 * the delegate is set. Properties named in most setters join a do-not-serialize set that
 * ShouldSerialize reports to the JSON contract resolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.DocumentDb
{
    public class DocumentConfiguration<T> : DocumentConfiguration
    {
        /// <summary>
        /// Null means no explicit name was set, so DocumentType falls back to the CLR type name;
        /// for a class Note it reads "Note".
        /// </summary>
        private string _documentType;

        /// <summary>
        /// Actual document type name. Default type name.
        /// </summary>
        public string DocumentType
        {
            get { return _documentType ?? typeof(T).Name; }
            private set { _documentType = value; }
        }

        /// <summary>
        /// Document id property.
        /// </summary>
        public PropertyInfo Id { get; private set; }

        /// <summary>
        /// Document id provider. Id provider in contrary of single property Id can access document instance.
        /// </summary>
        public Func<T, string> GetId { get; private set; }

        /// <summary>
        /// Document key property.
        /// </summary>
        public PropertyInfo Key { get; private set; }

        /// <summary>
        /// Document key provider. Key provider in contrary of single property Key can access document instance.
        /// </summary>
        public Func<T, string> GetKey { get; private set; }

        /// <summary>
        /// String property whose value becomes the metadata index and is written back from metadata
        /// on read.
        /// </summary>
        public PropertyInfo Index { get; private set; }

        /// <summary>
        /// Computed index; SetIndex and SetComputedIndex keep this and Index from both being set.
        /// </summary>
        public Func<T, string> GetIndex { get; private set; }

        /// <summary>
        /// String property holding the owner, filled from metadata when a row is read.
        /// </summary>
        public PropertyInfo Owner { get; private set; }

        public Func<T, string> GetOwner { get; private set; }

        /// <summary>
        /// Int property holding the timestamp; only an exact int property is accepted by
        /// SetTimestamp.
        /// </summary>
        public PropertyInfo Timestamp { get; private set; }

        public Func<T, string> GetTimestamp { get; private set; }

        /// <summary>
        /// Given the current timestamp string, returns the next one; SetTimestamp installs an
        /// incrementer and SetComputedTimestamp installs the caller's function.
        /// </summary>
        public Func<string, string> CreateNewTimestamp { get; private set; }

        /// <summary>
        /// DateTime property receiving the metadata update time on read.
        /// </summary>
        public PropertyInfo UpdatedUtcTime { get; private set; }

        /// <summary>
        /// Defines string property to be used as whole document serialization. Default whole document is serialized into string.
        /// </summary>
        public PropertyInfo Content { get; private set; }

        /// <summary>
        /// When set, the mapper calls this instead of writing the individual metadata properties
        /// itself.
        /// </summary>
        public Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; }

        private string _sequenceName;

        /// <summary>
        /// Falls back to DocumentType, which in turn may fall back to the type name.
        /// </summary>
        public string SequenceName
        {
            get { return _sequenceName ?? DocumentType; }
            private set { _sequenceName = value; }
        }

        /// <summary>
        /// For a type Note with defaults this yields "Document/Note/Id"; it is null for
        /// single-instance documents or when the sequence is disabled.
        /// </summary>
        public string ActualSequenceName => IsSingleInstanceDocument || !SequenceEnabled ? null : $"Document/{SequenceName}/Id";

        public bool SequenceEnabled { get; private set; }

        /// <summary>
        /// Only id and key sources count; a document with just an index or owner is still
        /// single-instance.
        /// </summary>
        public bool IsSingleInstanceDocument
        {
            get { return Id == null && GetId == null && Key == null && GetKey == null; }
        }

        /// <summary>
        /// Holds CLR property names, which the resolver compares with each JsonProperty's
        /// underlying name rather than the camel-cased JSON name.
        /// </summary>
        private HashSet<string> _doNotSerializePropertyNames = new HashSet<string>();

        public DocumentConfiguration()
        {
            // Sequences start enabled; SetComputedId and DisableSequence turn them off.
            SequenceEnabled = true;
        }

        /// <summary>
        /// Copies delegates and PropertyInfo references but builds a new name set, so adding an
        /// excluded name to the clone leaves the source untouched. A field added to this class must
        /// also be copied here, or the next setter call drops it.
        /// </summary>
        private DocumentConfiguration<T> Clone()
        {
            return new DocumentConfiguration<T>
            {
                _documentType = _documentType,
                Id = Id,
                GetId = GetId,
                Key = Key,
                GetKey = GetKey,
                Index = Index,
                GetIndex = GetIndex,
                Owner = Owner,
                GetOwner = GetOwner,
                Timestamp = Timestamp,
                GetTimestamp = GetTimestamp,
                CreateNewTimestamp = CreateNewTimestamp,
                UpdatedUtcTime = UpdatedUtcTime,
                Content = Content,
                UpdateDocumentMetadata = UpdateDocumentMetadata,
                _sequenceName = _sequenceName,
                SequenceEnabled = SequenceEnabled,
                _doNotSerializePropertyNames = _doNotSerializePropertyNames.ToHashSet()
            };
        }

        /// <summary>
        /// Passing null restores the type-name default.
        /// </summary>
        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            var clone = Clone();
            clone.DocumentType = documentType;
            return clone;
        }

        /// <summary>
        /// Accepts an int or a string property, trying int first; null clears Id. Unless serialize
        /// is true, the property is left out of the JSON, since reading a row restores it from
        /// metadata.
        /// </summary>
        public DocumentConfiguration<T> SetId(Expression<Func<T, object>> id, bool serialize = false)
        {
            var idProperty = GetPropertyOfTypeOrNull<int>(id) ?? GetPropertyOfTypeOrNull<string>(id);
            if (id != null && idProperty == null)
                throw new ArgumentException($"Id is not property of type {typeof(int).Name} or {typeof(string).Name}");

            var clone = Clone();
            clone.Id = idProperty;

            if (!serialize && idProperty != null)
                clone._doNotSerializePropertyNames.Add(idProperty.Name);

            return clone;
        }

        /// <summary>
        /// Any call, even with null, turns the sequence off because a computed id does not draw
        /// numbers from it.
        /// </summary>
        public DocumentConfiguration<T> SetComputedId(Func<T, string> getId)
        {
            if (getId != null && Id != null)
                throw new InvalidOperationException("Id and GetId cannot be both set.");

            var clone = Clone();
            clone.GetId = getId;
            clone.SequenceEnabled = false;
            return clone;
        }

        /// <summary>
        /// Key must be a string property; by default it is excluded from JSON like the id.
        /// </summary>
        public DocumentConfiguration<T> SetKey(Expression<Func<T, object>> key, bool serialize = false)
        {
            if (key != null && GetKey != null)
                throw new InvalidOperationException("Key and GetKey cannot be both set.");

            var keyProperty = GetPropertyOfTypeOrNull<string>(key);
            if (key != null && keyProperty == null)
                throw new ArgumentException($"Key is not property of type {typeof(string)}");

            var clone = Clone();
            clone.Key = keyProperty;

            if (!serialize && keyProperty != null)
                clone._doNotSerializePropertyNames.Add(keyProperty.Name);

            return clone;
        }

        /// <summary>
        /// Null clears the computed key without any check.
        /// </summary>
        public DocumentConfiguration<T> SetComputedKey(Func<T, string> getKey)
        {
            if (getKey != null && Key != null)
                throw new InvalidOperationException("Key and GetKey cannot be both set.");

            var clone = Clone();
            clone.GetKey = getKey;
            return clone;
        }

        /// <summary>
        /// Same rules as SetKey, applied to the index slot.
        /// </summary>
        public DocumentConfiguration<T> SetIndex(Expression<Func<T, object>> index, bool serialize = false)
        {
            if (index != null && GetIndex != null)
                throw new InvalidOperationException("Index and GetIndex cannot be both set.");

            var indexProperty = GetPropertyOfTypeOrNull<string>(index);
            if (index != null && indexProperty == null)
                throw new ArgumentException($"Index is not property of type {typeof(string)}");

            var clone = Clone();
            clone.Index = indexProperty;

            if (!serialize && indexProperty != null)
                clone._doNotSerializePropertyNames.Add(indexProperty.Name);

            return clone;
        }

        public DocumentConfiguration<T> SetComputedIndex(Func<T, string> getIndex)
        {
            if (getIndex != null && Index != null)
                throw new InvalidOperationException("Index and GetIndex cannot be both set.");

            var clone = Clone();
            clone.GetIndex = getIndex;
            return clone;
        }

        /// <summary>
        /// Same rules as SetKey, applied to the owner slot.
        /// </summary>
        public DocumentConfiguration<T> SetOwner(Expression<Func<T, object>> owner, bool serialize = false)
        {
            if (owner != null && GetOwner != null)
                throw new InvalidOperationException("Owner and GetOwner cannot be both set.");

            var ownerProperty = GetPropertyOfTypeOrNull<string>(owner);
            if (owner != null && ownerProperty == null)
                throw new ArgumentException($"Owner is not property of type {typeof(string)}");

            var clone = Clone();
            clone.Owner = ownerProperty;

            if (!serialize && ownerProperty != null)
                clone._doNotSerializePropertyNames.Add(ownerProperty.Name);

            return clone;
        }

        public DocumentConfiguration<T> SetComputedOwner(Func<T, string> getOwner)
        {
            if (getOwner != null && Owner != null)
                throw new InvalidOperationException("Owner and GetOwner cannot be both set.");

            var clone = Clone();
            clone.GetOwner = getOwner;
            return clone;
        }

        /// <summary>
        /// Takes an int property only and, unlike the other property setters, does not exclude it
        /// from serialization.
        /// </summary>
        public DocumentConfiguration<T> SetTimestamp(Expression<Func<T, object>> timestamp)
        {
            if (timestamp != null && GetTimestamp != null)
                throw new InvalidOperationException("Timestamp and GetTimestamp cannot be both set.");

            var timestampProperty = GetPropertyOfTypeOrNull<int>(timestamp);
            if (timestamp != null && timestampProperty == null)
                throw new ArgumentException($"Timestamp is not property of type {typeof(int).Name}");

            var clone = Clone();
            clone.Timestamp = timestampProperty;

            // A computed timestamp keeps its own generator; the incrementer is only installed when
            // no GetTimestamp exists.
            if (clone.GetTimestamp == null)
            {
                // The incrementer maps null to "1" and "41" to "42"; a non-numeric value makes
                // Convert.ToInt32 throw.
                clone.CreateNewTimestamp = timestampProperty == null
                    ? null
                    : new Func<string, string>(t => (t == null ? 1 : Convert.ToInt32(t) + 1).ToString());
            }

            return clone;
        }

        /// <summary>
        /// getTimestamp and createNewTimestamp must be both given or both null.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> getTimestamp,
            Func<string, string> createNewTimestamp)
        {
            if (getTimestamp != null && Timestamp != null)
                throw new InvalidOperationException("GetTimestamp and Timestamp cannot be both set.");

            if (getTimestamp != null && createNewTimestamp == null)
                throw new ArgumentNullException("createNewTimestamp");

            if (getTimestamp == null && createNewTimestamp != null)
                throw new ArgumentException("CreateNewTimestamp should be null wher GetTimestamp is null.",
                    nameof(createNewTimestamp));

            var clone = Clone();
            clone.GetTimestamp = getTimestamp;
            // Timestamp can only be non-null here when both arguments were null, and then the
            // incrementer from SetTimestamp is kept.
            if (clone.Timestamp == null)
                clone.CreateNewTimestamp = createNewTimestamp;

            return clone;
        }

        /// <summary>
        /// The property must be exactly DateTime; a DateTime? property is rejected by the type
        /// comparison.
        /// </summary>
        public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, object>> updatedUtcTime,
            bool serialize = false)
        {
            var updatedUtcTimeProperty = GetPropertyOfTypeOrNull<DateTime>(updatedUtcTime);
            if (updatedUtcTime != null && updatedUtcTimeProperty == null)
                throw new ArgumentException("UpdatedUtcTime is not property of type " + typeof(DateTime).Name);

            var clone = Clone();
            clone.UpdatedUtcTime = updatedUtcTimeProperty;

            if (!serialize && updatedUtcTimeProperty != null)
                clone._doNotSerializePropertyNames.Add(updatedUtcTimeProperty.Name);

            return clone;
        }

        /// <summary>
        /// With Content set, the mapper stores this string as the row content instead of JSON; the
        /// property itself is not excluded from serialization.
        /// </summary>
        public DocumentConfiguration<T> SetContent(Expression<Func<T, object>> content)
        {
            var contentProperty = GetPropertyOfTypeOrNull<string>(content);
            if (content != null && contentProperty == null)
                throw new ArgumentException($"Content is not property of type {typeof(string).Name}");

            var clone = Clone();
            clone.Content = contentProperty;
            return clone;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            var clone = Clone();
            clone.UpdateDocumentMetadata = updateDocumentMetadata;
            return clone;
        }

        /// <summary>
        /// Excludes any property regardless of type; a null expression throws.
        /// </summary>
        public DocumentConfiguration<T> DoNotSerialize(Expression<Func<T, object>> property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));

            var clone = Clone();
            clone._doNotSerializePropertyNames.Add(Reflect<T>.GetProperty(property).Name);
            return clone;
        }

        public DocumentConfiguration<T> SetSequenceName(string sequenceName)
        {
            var clone = Clone();
            clone.SequenceName = sequenceName;
            return clone;
        }

        /// <summary>
        /// Does not undo the effect on ActualSequenceName of a single-instance document, which
        /// stays null.
        /// </summary>
        public DocumentConfiguration<T> EnabledSequence()
        {
            var clone = Clone();
            clone.SequenceEnabled = true;
            return clone;
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            var clone = Clone();
            clone.SequenceEnabled = false;
            return clone;
        }

        /// <summary>
        /// Called by DocumentContractResolver for each property it builds.
        /// </summary>
        public override bool ShouldSerialize(string propertyName)
        {
            return !_doNotSerializePropertyNames.Contains(propertyName);
        }

        /// <summary>
        /// Requires an exact type match, so a long property yields null for both int and string and
        /// SetId then throws. Any exception while resolving the expression is turned into null as
        /// well, leaving the caller to report the type error.
        /// </summary>
        private PropertyInfo GetPropertyOfTypeOrNull<TProperty>(Expression<Func<T, object>> property)
        {
            if (property == null)
                return null;

            try
            {
                var propertyInfo = Reflect<T>.GetProperty(property);
                if (propertyInfo.PropertyType == typeof(TProperty))
                    return propertyInfo;
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
