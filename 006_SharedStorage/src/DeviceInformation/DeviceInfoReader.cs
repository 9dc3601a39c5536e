/*
 * Supplies the device identity as a DeviceInfo that pairs a persistent environment id with the
 * current device name. The constructor registers how EnvironmentDocument is stored.
 * GetDeviceInfoAsync lets one caller in at a time through an async lock and caches its result. The
 * id is read from the document database, or created there, only on the first call. Later calls
 * re-read the device name each time and rebuild the cached DeviceInfo only when the name has
 * changed, keeping the cached id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.DeviceInformation
{
    public class DeviceInfoReader : IDeviceInfoReader
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Guards _deviceInfo so that concurrent first calls run one after another: the second
        /// caller finds the cache already filled and does not look up or create the id again.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();

        /// <summary>
        /// Cache shared by every caller of this instance; it stays null until the first lookup
        /// succeeds.
        /// </summary>
        private DeviceInfo _deviceInfo;

        public DeviceInfoReader(DocumentDatabase documentDatabase, GlobalAppSettings globalAppSettings)
        {
            _documentDatabase = documentDatabase;
            _globalAppSettings = globalAppSettings;
            // The computed key is the constant "Environment" for any document, and the computed
            // timestamp is the Next value of the current timestamp parsed as a RandomSequence.
            _documentDatabase.Configure(
                DocumentConfiguration
                    .Create<EnvironmentDocument>()
                    .SetId(d => d.EnvironmentId, false)
                    .SetComputedKey(d => "Environment")
                    .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(t => t.Timestamp)
                    .SetUpdateDocumentMetadata((e, dm) =>
                    {
                        // Copies the id and timestamp held in document metadata back onto the
                        // object, since Timestamp is excluded from serialization.
                        e.EnvironmentId = dm.Id;
                        e.Timestamp = dm.Timestamp;
                        return e;
                    })
                    .DisableSequence()
                    .SetDocumentType("Environment")
            );
        }

        public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var deviceName = GetDeviceName();
                if (_deviceInfo == null || _deviceInfo.DeviceName != deviceName)
                {
                    // When the rebuild is caused by a name change, the id already held is reused,
                    // so a rename never touches the database.
                    var deviceId = _deviceInfo == null
                        ? await GetOrCreateDeviceIdAsync(cancellationToken).ConfigureAwait(false)
                        : _deviceInfo.EnvironmentId;
                    _deviceInfo = new DeviceInfo(deviceId, deviceName);
                }
                return _deviceInfo;
            }
        }

        private async Task<string> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken)
        {
            // SingleOrDefault returns null when there is no environment document and throws if
            // there is more than one.
            var environmentDocument = (await _documentDatabase
                    .GetAsync<EnvironmentDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                .SingleOrDefault();

            if (environmentDocument == null)
            {
                environmentDocument = new EnvironmentDocument {EnvironmentId = Guid.NewGuid().ToString()};
                // The object returned by CreateAsync replaces the local one, so the id returned is
                // the one on the result of the create call.
                environmentDocument = await _documentDatabase.CreateAsync(environmentDocument, cancellationToken)
                    .ConfigureAwait(false);
            }
            return environmentDocument.EnvironmentId;
        }

        private string GetDeviceName()
        {
            // The device name comes from the environment.deviceName setting, then the
            // system-reported device name, then the machine name; a null at each step falls
            // through to the next.
            return _globalAppSettings.GetSnapshot().Get<string>("environment.deviceName") ??
                SystemInfo.Current?.DeviceSystemName ?? Environment.MachineName;
        }
    }

    internal class EnvironmentDocument
    {
        public string EnvironmentId { get; set; }

        public string Timestamp { get; set; }
    }
}
