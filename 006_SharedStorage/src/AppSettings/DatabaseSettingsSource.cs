/*
 * Holds the current DynamicSettings in memory, loads and saves them through SettingsDatabase, and
 * pushes each new settings object to subscribers. UpdateAsync and RefreshAsync take the same async
 * lock, so one database call and the publication of its result finish before the next call starts.
 * Both paths end by assigning Settings, and its setter is the one place that notifies observers.
 */
using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AsyncHelpers;

namespace Shared.Storage.AppSettings
{
    public class DatabaseSettingsSource : IDynamicSettingsSource, IDynamicSettingsSourceUpdater
    {
        private readonly SettingsDatabase _settingsDatabase;

        /// <summary>
        /// Only ever replaced here, never changed in place; a null assignment is rejected.
        /// </summary>
        private DynamicSettings _settings;
        public DynamicSettings Settings
        {
            get { return _settings; }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                // Comparison is by reference: an equal but distinct settings object still
                // notifies, while assigning the same instance again raises nothing.
                if (!ReferenceEquals(_settings, value))
                {
                    _settings = value;
                    _subject.OnNext(value);
                }
            }
        }

        private readonly AsyncLock _asyncLock = new AsyncLock();

        private readonly Subject<DynamicSettings> _subject = new Subject<DynamicSettings>();
        
        public DatabaseSettingsSource(SettingsDatabase settingsDatabase)
        {
            _settingsDatabase = settingsDatabase;
            // The Subject keeps no last value, so this empty default reaches no one; subscribers
            // see only settings assigned after they subscribe.
            Settings = new DynamicSettings();
        }

        public IDisposable Subscribe(IObserver<DynamicSettings> observer)
        {
            return _subject.Subscribe(observer);
        }

        public async Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // The database returns the settings as stored after the write, and that result,
                // not the argument, becomes current.
                var settingsAfterUpdate = await _settingsDatabase.UpdateAsync(settings, cancellationToken).ConfigureAwait(false);
                Settings = settingsAfterUpdate;
            }
        }

        public async Task RefreshAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var settingsAfterUpdate = await _settingsDatabase.GetAsync(cancellationToken).ConfigureAwait(false);
                Settings = settingsAfterUpdate;
            }
        }

        public void Dispose()
        {
            _subject.Dispose();
        }
    }
}
