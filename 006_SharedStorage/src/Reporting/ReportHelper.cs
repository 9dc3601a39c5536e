/*
 * Hashes a key to a Base32 string after upper-casing it with invariant rules, so keys that differ
 * only in letter case share one hash; a null key is refused.
 */
using System;
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Reporting
{
    public static class ReportHelper
    {
        public static string CreateKeyHash(string key)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }

            return HashHelper.GetHashAsBase32String(key.ToUpperInvariant());
        }
    }
}
