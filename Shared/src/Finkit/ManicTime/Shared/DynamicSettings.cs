using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// An immutable tree of settings (JSON objects, arrays and values). Paths are dotted:
    /// "timeline.database.changeCacheSize" reads the value nested under those keys.
    /// </summary>
    public class DynamicSettings
    {
        private readonly JObject _root;

        public DynamicSettings() : this(new JObject())
        {
        }

        public DynamicSettings(string json) : this(string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json))
        {
        }

        private DynamicSettings(JObject root)
        {
            _root = root;
        }

        public IEnumerable<string> GetAllRootKeys()
        {
            return _root.Properties().Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// The value at the path (a JSON token), or null when there is none.
        /// </summary>
        public JToken Get(string path)
        {
            JToken token = _root;
            foreach (var key in path.Split('.'))
            {
                token = (token as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase);
                if (token == null)
                    return null;
            }
            return token.Type == JTokenType.Null ? null : token;
        }

        public T Get<T>(string path)
        {
            var token = Get(path);
            return token == null ? default(T) : token.ToObject<T>();
        }

        /// <summary>
        /// Returns a copy with the value at the path set (null removes it).
        /// </summary>
        public DynamicSettings Set(string path, object value)
        {
            var root = (JObject)_root.DeepClone();
            var keys = path.Split('.');
            var parent = root;
            foreach (var key in keys.Take(keys.Length - 1))
            {
                if (!(parent.GetValue(key, StringComparison.OrdinalIgnoreCase) is JObject child))
                {
                    child = new JObject();
                    parent[key] = child;
                }
                parent = child;
            }
            var last = keys[keys.Length - 1];
            parent.Property(last, StringComparison.OrdinalIgnoreCase)?.Remove();
            if (value != null)
                parent[last] = value as JToken ?? JToken.FromObject(value, DynamicSettingsSerializer.Serializer);
            return new DynamicSettings(root);
        }

        /// <summary>
        /// Returns these settings with the other's values laid over them.
        /// </summary>
        public DynamicSettings Merge(DynamicSettings other)
        {
            var root = (JObject)_root.DeepClone();
            root.Merge(other._root, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return new DynamicSettings(root);
        }

        public override string ToString()
        {
            return _root.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
