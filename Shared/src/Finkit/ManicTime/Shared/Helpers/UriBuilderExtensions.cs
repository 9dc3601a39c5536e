using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriBuilderExtensions
    {
        /// <summary>
        /// Adds name=value to the query, both escaped; a null value adds nothing.
        /// </summary>
        public static UriBuilder WithQueryParameter(this UriBuilder uriBuilder, string name, string value)
        {
            if (value == null)
                return uriBuilder;
            var parameter = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
            uriBuilder.Query = string.IsNullOrEmpty(uriBuilder.Query) || uriBuilder.Query == "?"
                ? parameter
                : uriBuilder.Query.TrimStart('?') + "&" + parameter;
            return uriBuilder;
        }
    }
}
