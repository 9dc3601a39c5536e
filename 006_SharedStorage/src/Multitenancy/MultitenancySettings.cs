/*
 * Reads the multitenancy.enabled app setting once at construction, so this instance never sees
 * later changes.
 */
using Finkit.ManicTime.Shared.AppSettings;

namespace Shared.Storage.Multitenancy
{
    public class MultitenancySettings : IMultitenancySettings
    {
        public bool Enabled { get; }

        public MultitenancySettings(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            Enabled = appSettingsSnapshot.Get<bool>("multitenancy.enabled");
        }
    }
}
