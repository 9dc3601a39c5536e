using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.Database
{
    /// <summary>
    /// JSON settings for stored documents that carry no type or reference metadata: "$type",
    /// "$id" and "$ref" are read as ordinary properties and no type names are written.
    /// </summary>
    public static class NoMetadataJson
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        };
    }
}
