using System;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Licensing;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.Storage.Synchronization
{
    /// <summary>
    /// The server synchronization scheduler under the name the client storage module registers.
    /// </summary>
    public class ReplicationServerSynchronizationScheduler : ServerSynchronizationScheduler
    {
        public ReplicationServerSynchronizationScheduler(ServerSynchronizationService serverSynchronizationService, GlobalAppSettings appSettings, IObservable<LicenseChanged> licenseChangedObservable)
            : base(serverSynchronizationService, appSettings, licenseChangedObservable)
        {
        }
    }
}
