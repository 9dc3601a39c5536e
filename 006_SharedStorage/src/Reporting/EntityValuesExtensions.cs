/*
 * Builds a new ExpandoObject from an EntityValues sequence of key/value pairs, leaving out each
 * key named in exceptFields.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    public static class EntityValuesExtensions
    {
        /// <summary>
        /// With no exceptFields given, params supplies an empty array and every entry is copied;
        /// each key is checked against the whole exceptFields array.
        /// </summary>
        public static ExpandoObject GetData(this EntityValues values, params string[] exceptFields)
        {
            var data = new ExpandoObject();

            foreach (var keyValue in values.Where(kv => !exceptFields.Contains(kv.Key)))
            {
                ((IDictionary<string, object>) data).Add(keyValue.Key, keyValue.Value);
            }

            return data;
        }
    }
}
