/*
 * Holds the one shared Json.NET settings object for server traffic: null properties are left out,
 * date strings parse as DateTimeOffset, and EntityValuesConverter handles the types it supports.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Shared.Storage.Databases.Timelines;

namespace ManicTime.Client.ServerCommunication
{
    public static class ServerHttpSettings
    {
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTimeOffset,
            Converters = new JsonConverter[] { new EntityValuesConverter() },
        };
    }
}
