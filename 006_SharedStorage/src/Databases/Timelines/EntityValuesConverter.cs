/*
 * Deserializes JSON into EntityValues with read-only contents and supports no writing. The
 * top-level object becomes an EntityValues over a dictionary, nested objects become
 * ReadOnlyDictionary, arrays become ReadOnlyCollection, and scalars keep the value Json.NET
 * produced. ReadValue dispatches on the current token and recurses through ReadObject and
 * ReadList, each of which consumes up to and including its closing token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Timelines
{
    public class EntityValuesConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET serializes EntityValues by its default rules, so WriteJson
        /// is not reached.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("EntityValuesConverter should only be used while deserializing.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return ReadValue(reader, true);
        }

        private object ReadValue(JsonReader reader, bool first)
        {
            // Comments before a value are skipped; input that ends there throws.
            while (reader.TokenType == JsonToken.Comment)
            {
                if (!reader.Read())
                    throw new JsonSerializationException("Unexpected end when reading EntityValues.");
            }

            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    return ReadObject(reader, first);
                case JsonToken.StartArray:
                    return ReadList(reader);
                case JsonToken.Integer:
                case JsonToken.Float:
                case JsonToken.String:
                case JsonToken.Boolean:
                case JsonToken.Null:
                case JsonToken.Undefined:
                case JsonToken.Date:
                case JsonToken.Bytes:
                    // Scalars come back as the reader produced them, e.g. integers as long and,
                    // when DateParseHandling is None, dates as strings.
                    return reader.Value;
                default:
                    throw new JsonSerializationException(string.Format("Unexpected token when converting EntityValues: {0}", reader.TokenType));
            }
        }

        private ReadOnlyCollection<object> ReadList(JsonReader reader)
        {
            IList<object> list = new List<object>();

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Comment:
                        break;
                    default:
                        // ReadValue leaves the reader on the value's last token, so the next Read
                        // moves to the following element.
                        object value = ReadValue(reader, false);

                        list.Add(value);
                        break;
                    case JsonToken.EndArray:
                        return new ReadOnlyCollection<object>(list);
                }
            }

            throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
        }

        private object ReadObject(JsonReader reader, bool first)
        {
            IDictionary<string, object> dictionary = new Dictionary<string, object>();

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        string propertyName = reader.Value.ToString();

                        if (!reader.Read())
                            throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");

                        object value = ReadValue(reader, false);

                        // A repeated property name keeps its last value.
                        dictionary[propertyName] = value;
                        break;
                    case JsonToken.Comment:
                        break;
                    case JsonToken.EndObject:
                        // Only the outermost object, reached with first true from ReadJson,
                        // becomes EntityValues: {"a":1,"b":{"c":[2]}} gives EntityValues with a=1L
                        // and b a ReadOnlyDictionary holding c as a ReadOnlyCollection of one 2L.
                        return first
                            ? (object) new EntityValues(dictionary)
                            : new ReadOnlyDictionary<string, object>(dictionary);
                }
            }

            throw new JsonSerializationException("Unexpected end when reading ExpandoObject.");
        }

        public override bool CanConvert(Type objectType)
        {
            // Only EntityValues itself is claimed; nested objects never go back through the
            // serializer and are read directly here.
            return objectType == typeof(EntityValues);
        }
    }
}
