/*
 * Converts documents to and from DocumentRow values using the per-type configurations it
 * registers. Writing serializes the document to JSON through DocumentContractResolver, or takes
 * the Content string, and builds metadata from the configured properties or delegates. Reading
 * reverses this and then writes the row metadata back into the document. Configurations are
 * indexed by CLR type and by document-type name, and both must be unique.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Newtonsoft.Json;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseMapper
    {
        /// <summary>
        /// Null properties are omitted from JSON, and date-like strings are not parsed into dates
        /// when read.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;

        /// <summary>
        /// Read without the lock by GetConfiguration and the contract resolver, which is why it is
        /// a concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<Type, DocumentConfiguration> _configurations =
            new ConcurrentDictionary<Type, DocumentConfiguration>();

        /// <summary>
        /// Plain dictionary, so every access goes through the lock in Configure.
        /// </summary>
        private readonly Dictionary<string, DocumentConfiguration> _configurationByDocumentType =
            new Dictionary<string, DocumentConfiguration>();

        public DocumentDatabaseMapper()
        {
            _serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                ContractResolver = new DocumentContractResolver(t => _configurations.GetValueOrDefault(t))
            };
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            // The name is checked before the type is added, so a name clash leaves both
            // dictionaries unchanged.
            lock (_configurationByDocumentType)
            {
                if (_configurationByDocumentType.ContainsKey(configuration.DocumentType))
                    throw new InvalidOperationException(
                        $"Document type '{configuration.DocumentType}', already configured.");

                if (!_configurations.TryAdd(typeof(T), configuration))
                    throw new InvalidOperationException($"Type '{typeof(T)}', already configured.");

                _configurationByDocumentType.Add(configuration.DocumentType, configuration);
            }
        }

        /// <summary>
        /// Without Content the row content is JSON to deserialize; with Content, T needs a public
        /// parameterless constructor and the raw string goes into that property. Metadata is
        /// applied last either way.
        /// </summary>
        public T RowToDocument<T>(DocumentRow documentRow)
        {
            var configuration = GetConfiguration<T>();
            T document;
            if (configuration.Content == null)
            {
                document = JsonConvert.DeserializeObject<T>(documentRow.Content, _serializerSettings);
            }
            else
            {
                document = Activator.CreateInstance<T>();
                configuration.Content.SetValue(document, documentRow.Content);
            }

            return UpdateDocumentWithMetadata(document, documentRow.Metadata);
        }

        /// <summary>
        /// Content and metadata are taken from the same document instance.
        /// </summary>
        public DocumentRow DocumentToRow<T>(T document)
        {
            var configuration = GetConfiguration<T>();
            var content = configuration.Content == null
                ? JsonConvert.SerializeObject(document, _serializerSettings)
                : (string) configuration.Content.GetValue(document);

            var metadata = CreateMetaData(document);

            return new DocumentRow(content, metadata);
        }

        /// <summary>
        /// A configured UpdateDocumentMetadata delegate replaces all the property writes below, and
        /// its return value becomes the result.
        /// </summary>
        public T UpdateDocumentWithMetadata<T>(T document, DocumentMetadata metadata)
        {
            var configuration = GetConfiguration<T>();
            if (configuration.UpdateDocumentMetadata != null)
                return configuration.UpdateDocumentMetadata(document, metadata);

            if (configuration.Id != null)
            {
                // For an int Id, an id string "17" becomes 17.
                if (configuration.Id.PropertyType == typeof(int))
                    configuration.Id.SetValue(document, Convert.ToInt32(metadata.Id));
                else
                    configuration.Id.SetValue(document, metadata.Id);
            }
            configuration.Key?.SetValue(document, metadata.Key);
            configuration.Index?.SetValue(document, metadata.Index);
            configuration.Owner?.SetValue(document, metadata.Owner);
            configuration.UpdatedUtcTime?.SetValue(document, metadata.UpdatedUtcTime);

            // The timestamp text is converted to int, so "7" sets 7; a non-numeric value throws.
            configuration.Timestamp?.SetValue(document, Convert.ToInt32(metadata.Timestamp));

            return document;
        }

        /// <summary>
        /// The cast holds because Configure stores each configuration under the same T it was built
        /// for; an unconfigured T throws.
        /// </summary>
        public DocumentConfiguration<T> GetConfiguration<T>()
        {
            DocumentConfiguration configuration;
            if (_configurations.TryGetValue(typeof(T), out configuration))
                return (DocumentConfiguration<T>)configuration;

            throw new InvalidOperationException($"Type '{typeof(T)}' not configured.");
        }

        /// <summary>
        /// Each value prefers the configured property over the delegate and is null when neither
        /// exists.
        /// </summary>
        public DocumentMetadata CreateMetaData<T>(T document)
        {
            var configuration = GetConfiguration<T>();
            return new DocumentMetadata(
                GetDocumentId(document, configuration),
                GetDocumentKey(document, configuration),
                GetDocumentIndex(document, configuration),
                GetDocumentOwner(document, configuration),
                GetDocumentUpdatedUtcDateTime(document, configuration),
                GetDocumentTimestamp(document, configuration));
        }

        private string GetDocumentId<T>(T document, DocumentConfiguration<T> configuration)
        {
            if (configuration.Id != null)
                return configuration.Id.GetValue(document).AsString();
            if (configuration.GetId != null)
                return configuration.GetId(document);
            return null;
        }

        private string GetDocumentKey<T>(T document, DocumentConfiguration<T> configuration)
        {
            if (configuration.Key != null)
                return (string) configuration.Key.GetValue(document);
            if (configuration.GetKey != null)
                return configuration.GetKey(document);
            return null;
        }

        private string GetDocumentIndex<T>(T document, DocumentConfiguration<T> configuration)
        {
            if (configuration.Index != null)
                return (string) configuration.Index.GetValue(document);
            if (configuration.GetIndex != null)
                return configuration.GetIndex(document);
            return null;
        }

        private string GetDocumentOwner<T>(T document, DocumentConfiguration<T> configuration)
        {
            if (configuration.Owner != null)
                return (string) configuration.Owner.GetValue(document);
            return configuration.GetOwner?.Invoke(document);
        }

        /// <summary>
        /// An int property value such as 7 becomes "7".
        /// </summary>
        private string GetDocumentTimestamp<T>(T document, DocumentConfiguration<T> configuration)
        {
            if (configuration.Timestamp != null)
                return configuration.Timestamp.GetValue(document).ToString();
            if (configuration.GetTimestamp != null)
                return configuration.GetTimestamp(document);
            return null;
        }

        /// <summary>
        /// Without a configured property the update time is DateTime.MinValue.
        /// </summary>
        private DateTime GetDocumentUpdatedUtcDateTime<T>(T document, DocumentConfiguration<T> configuration)
        {
            if (configuration.UpdatedUtcTime != null)
                return (DateTime)configuration.UpdatedUtcTime.GetValue(document);
            return DateTime.MinValue;
        }
    }
}
