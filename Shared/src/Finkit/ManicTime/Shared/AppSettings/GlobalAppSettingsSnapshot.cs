using System;
using System.IO;
using Newtonsoft.Json.Linq;

using Finkit.ManicTime.Shared;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        private readonly DynamicSettings _settings;

        public GlobalAppSettingsSnapshot(DynamicSettings settings)
        {
            _settings = settings;
        }

        public DynamicSettings Settings => _settings;

        public object this[string path] => Get(path);

        /// <summary>
        /// A plain value (text, number, flag) as itself; an object or array as its JSON token.
        /// </summary>
        public object Get(string path)
        {
            var token = _settings.Get(path);
            return token is JValue value ? value.Value : token;
        }

        public T Get<T>(string path)
        {
            return _settings.Get<T>(path);
        }

        public T[] GetArray<T>(string path)
        {
            return GetArrayOrNull<T>(path) ?? new T[0];
        }

        /// <summary>
        /// A single value counts as an array of one.
        /// </summary>
        public T[] GetArrayOrNull<T>(string path)
        {
            var token = _settings.Get(path);
            if (token == null)
                return null;
            return token is JArray array ? array.ToObject<T[]>() : new[] { token.ToObject<T>() };
        }

        /// <summary>
        /// The folder of the databases: the "DatabaseDirectory" setting, else the program's folder.
        /// </summary>
        public string DatabaseDirectory => Path.GetFullPath(Get<string>("DatabaseDirectory") ?? AppContext.BaseDirectory);

        /// <summary>
        /// The folder for temporary files: the "TempDirectory" setting, else "Temp" in the database folder.
        /// </summary>
        public string TempDirectory => Path.GetFullPath(Get<string>("TempDirectory") ?? Path.Combine(DatabaseDirectory, "Temp"));
    }
}
