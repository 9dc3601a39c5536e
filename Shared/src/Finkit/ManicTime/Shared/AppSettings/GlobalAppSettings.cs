using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AsyncHelpers;

using Finkit.ManicTime.Shared;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The program's settings: the sources laid over each other, later sources winning. It reads
    /// as the current snapshot, and pushes a new snapshot whenever a source changes.
    /// </summary>
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot, IObservable<IGlobalAppSettingsSnapshot>
    {
        private readonly object _sync = new object();
        private readonly List<IDynamicSettingsSource> _sources = new List<IDynamicSettingsSource>();
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private readonly Subject<IGlobalAppSettingsSnapshot> _subject = new Subject<IGlobalAppSettingsSnapshot>();
        private readonly AsyncLock _updateLock = new AsyncLock();
        private GlobalAppSettingsSnapshot _snapshot = new GlobalAppSettingsSnapshot(new DynamicSettings());

        public GlobalAppSettings(params IDynamicSettingsSource[] sources)
        {
            foreach (var source in sources)
                AddSource(source);
        }

        public IGlobalAppSettingsSnapshot Snapshot => GetSnapshot();

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            return _snapshot;
        }

        public void AddSource(IDynamicSettingsSource source)
        {
            lock (_sync)
            {
                _sources.Add(source);
                // Any change in any source rebuilds the whole snapshot from all sources.
                _subscriptions.Add(source.Subscribe(_ => Refresh()));
            }
            Refresh();
        }

        public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer)
        {
            return _subject.Subscribe(observer);
        }

        /// <summary>
        /// The updater stores its changes in the last source that can be updated.
        /// </summary>
        public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only one updater exists at a time. The next caller waits until this one is disposed.
            var releaser = await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false);
            IDynamicSettingsSource source;
            lock (_sync)
                source = _sources.LastOrDefault(s => s is IDynamicSettingsSourceUpdater);
            if (source == null)
            {
                // Released on failure, or no later updater could ever be obtained.
                releaser.Dispose();
                throw new InvalidOperationException("No settings source can be updated.");
            }
            return new Updater(source, releaser);
        }

        private void Refresh()
        {
            GlobalAppSettingsSnapshot snapshot;
            lock (_sync)
            {
                // Later sources win. If two sources set x to 1 and then 2, the snapshot holds 2.
                snapshot = new GlobalAppSettingsSnapshot(_sources.Aggregate(new DynamicSettings(), (settings, source) => settings.Merge(source.Settings)));
                // Readers take _snapshot without the lock, and only ever see a whole snapshot.
                _snapshot = snapshot;
            }
            // Pushed outside the lock, so subscribers run without holding it.
            _subject.OnNext(snapshot);
        }

        object IGlobalAppSettingsSnapshot.this[string path] => _snapshot[path];
        object IGlobalAppSettingsSnapshot.Get(string path) => _snapshot.Get(path);
        T IGlobalAppSettingsSnapshot.Get<T>(string path) => _snapshot.Get<T>(path);
        T[] IGlobalAppSettingsSnapshot.GetArray<T>(string path) => _snapshot.GetArray<T>(path);
        T[] IGlobalAppSettingsSnapshot.GetArrayOrNull<T>(string path) => _snapshot.GetArrayOrNull<T>(path);
        string IGlobalAppSettingsSnapshot.DatabaseDirectory => _snapshot.DatabaseDirectory;
        string IGlobalAppSettingsSnapshot.TempDirectory => _snapshot.TempDirectory;

        private sealed class Updater : IGlobalAppSettingsUpdater
        {
            private readonly IDynamicSettingsSource _source;
            private readonly IDisposable _releaser;
            private DynamicSettings _settings;

            public Updater(IDynamicSettingsSource source, IDisposable releaser)
            {
                _source = source;
                _releaser = releaser;
                // Changes build on the source's settings as they were when the updater was made.
                _settings = source.Settings;
            }

            public void Set(string path, object value)
            {
                _settings = _settings.Set(path, value);
            }

            public Task SaveAsync(CancellationToken cancellationToken)
            {
                return ((IDynamicSettingsSourceUpdater)_source).UpdateAsync(_settings, cancellationToken);
            }

            public void Dispose()
            {
                // Releases the update lock. Without this, every later GetUpdaterAsync waits.
                _releaser.Dispose();
            }
        }
    }
}
