/*
 * JSON contract resolver that camel-cases property names and drops properties the type's document
 * configuration excludes. It looks configurations up through a delegate, and types without one are
 * serialized with all their properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Shared.Storage.DocumentDb
{
    public class DocumentContractResolver : DefaultContractResolver
    {
        private readonly Func<Type, DocumentConfiguration> _getConfiguration;

        public DocumentContractResolver(Func<Type, DocumentConfiguration> getConfiguration)
        {
            _getConfiguration = getConfiguration;
        }

        protected override string ResolvePropertyName(string propertyName)
        {
            return ToCamelCase(propertyName);
        }

        /// <summary>
        /// When the configuration is found, the base properties are kept only if ShouldSerialize
        /// accepts their CLR name.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var configuration = _getConfiguration(type);
            var baseProperties = base.CreateProperties(type, memberSerialization);
            if (configuration != null)
                return baseProperties.Where(p => configuration.ShouldSerialize(p.UnderlyingName)).ToList();
            else
                return baseProperties;
        }

        /// <summary>
        /// Lower-cases the leading run of capitals, leaving the last one before a lowercase letter
        /// as part of the run; names not starting with a capital are returned unchanged.
        /// </summary>
        private static string ToCamelCase(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            if (!char.IsUpper(s[0]))
            {
                return s;
            }

            char[] chars = s.ToCharArray();

            // For "URLValue" the loop lowers U, R and L, then stops at V because 'a' follows,
            // giving "urlValue"; "ID" becomes "id".
            for (int i = 0; i < chars.Length; i++)
            {
                bool hasNext = (i + 1 < chars.Length);
                if (i > 0 && hasNext && !char.IsUpper(chars[i + 1]))
                {
                    break;
                }

                chars[i] = char.ToLowerInvariant(chars[i]);
            }

            return new string(chars);
        }
    }
}
