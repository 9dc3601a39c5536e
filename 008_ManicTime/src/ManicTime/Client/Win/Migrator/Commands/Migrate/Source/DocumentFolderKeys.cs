/*
 * Does the same hash-to-display lookup as the computer-usage keys for two document folder types,
 * web sites and files, whose readable keys come from DocumentTypes. Every member is static.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class DocumentFolderKeys
    {
        private static readonly string WebSitesKey = DocumentTypes.WebSite;
        private static readonly string FilesKey = DocumentTypes.File;
        /// <summary>
        /// These rely on WebSitesKey and FilesKey being set first, which the textual order of
        /// static initializers guarantees.
        /// </summary>
        public static readonly string WebSites = Crypt.GetHashFromString(WebSitesKey);
        public static readonly string Files = Crypt.GetHashFromString(FilesKey);

        private static readonly Dictionary<string, string> KeyDisplayKeyMap = new Dictionary<string, string>
        {
            {WebSites, WebSitesKey},
            {Files, FilesKey},
        };

        private static readonly Dictionary<string, string> DisplayKeyMap = new Dictionary<string, string>
        {
            {WebSitesKey, "webSitesDisplayTitle"},
            {FilesKey, "filesDisplayTitle"},
        };

        private static readonly Dictionary<string, string> KeyHashDisplayKeyMap =
            KeyDisplayKeyMap.ToDictionary(x => Crypt.GetHashFromString(x.Key), x => x.Value);

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            string displayKey;
            // Returns null for an unknown hash, and GetDisplayNameFromKeyHash relies on that null
            // to stop before its second lookup.
            KeyHashDisplayKeyMap.TryGetValue(keyHash, out displayKey);
            return displayKey;
        }

        public static string GetDisplayNameFromKeyHash(string keyHash)
        {
            string key = GetDisplayKeyFromKeyHash(keyHash);
            if (key != null)
                return DisplayKeyMap.GetValueOrDefault(key);
            return null;
        }

        public static string GetKeyHashFromKey(string key)
        {
            // Hashes any string given, not only the two known keys.
            return Crypt.GetHashFromString(key);
        }
    }
}
