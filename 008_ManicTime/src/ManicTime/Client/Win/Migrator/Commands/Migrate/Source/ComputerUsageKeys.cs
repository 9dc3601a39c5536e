/*
 * Maps the four computer-usage states to hashed keys and back to display-name resource keys. Each
 * state has a readable key under the ManicTime/ prefix and a public hash made by
 * Crypt.GetHashFromString. A hash is resolved first to its readable key and then to its display
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public static class ComputerUsageKeys
    {
        private const string KeyPrefix = "ManicTime/";
        private const string ActiveKey = KeyPrefix + "Active";
        private const string AwayKey = KeyPrefix + "Away";
        private const string SessionLockedKey = KeyPrefix + "SessionLocked";
        private const string PowerOffKey = KeyPrefix + "PowerOff";

        /// <summary>
        /// Static fields initialize in textual order, so these hashes must stay below the constants
        /// and above the maps that use them, or those maps would get null keys.
        /// </summary>
        public static readonly string Active = Crypt.GetHashFromString(ActiveKey);
        public static readonly string Away = Crypt.GetHashFromString(AwayKey);
        public static readonly string SessionLocked = Crypt.GetHashFromString(SessionLockedKey);
        public static readonly string PowerOff = Crypt.GetHashFromString(PowerOffKey);

        private static readonly Dictionary<string, string> KeyDisplayKeyMap = new Dictionary<string, string>
        {
            {Active, ActiveKey},
            {Away, AwayKey},
            {SessionLocked, SessionLockedKey},
            {PowerOff, PowerOffKey},
        };

        private static readonly Dictionary<string, string> DisplayKeyMap = new Dictionary<string, string>
        {
            {ActiveKey, "activeTimeDisplayName"},
            {AwayKey, "awayTimeDisplayName"},
            {SessionLockedKey, "lockedDisplayName"},
            {PowerOffKey, "powerOffDisplayName"},
        };

        /// <summary>
        /// Keyed by Crypt.GetHashFromString applied to each key of KeyDisplayKeyMap, so it must be
        /// declared after that map.
        /// </summary>
        private static readonly Dictionary<string, string> KeyHashDisplayKeyMap =
            KeyDisplayKeyMap.ToDictionary(x => Crypt.GetHashFromString(x.Key), x => x.Value);

        public static string GetDisplayKeyFromKeyHash(string keyHash)
        {
            string displayKey;
            // On a miss TryGetValue leaves displayKey null, so an unknown hash yields null; a null
            // keyHash makes the dictionary throw.
            KeyHashDisplayKeyMap.TryGetValue(keyHash, out displayKey);
            return displayKey;
        }

        public static string GetDisplayNameFromKeyHash(string keyHash)
        {
            string displayKey = GetDisplayKeyFromKeyHash(keyHash);
            // The null check keeps a missed first lookup from reaching DisplayKeyMap with a null
            // key.
            return displayKey != null ? DisplayKeyMap.GetValueOrDefault(displayKey) : null;
        }

        public static string GetKeyHashFromKey(string key)
        {
            return Crypt.GetHashFromString(key);
        }
    }
}
