using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        /// <summary>
        /// Shared by all callers: omits null properties when writing, and converts dates to UTC.
        /// </summary>
        public static readonly JsonSerializerSettings Default = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
    }
}
