using System;
using System.Reactive.Subjects;

using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.SystemInformation;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// Settings held in memory; setting new ones pushes them to the subscribers.
    /// </summary>
    public class MemorySettingsSource : IDynamicSettingsSource
    {
        private readonly Subject<DynamicSettings> _subject = new Subject<DynamicSettings>();
        private DynamicSettings _settings;

        public MemorySettingsSource(DynamicSettings settings)
        {
            _settings = settings ?? new DynamicSettings();
        }

        public DynamicSettings Settings
        {
            get { return _settings; }
            set
            {
                _settings = value ?? throw new ArgumentNullException(nameof(value));
                _subject.OnNext(value);
            }
        }

        /// <summary>
        /// Stores the settings, with the program's installation folder as the database folder
        /// where they name none.
        /// </summary>
        protected void ForceInstallationDirectoryAsDefault(DynamicSettings settings)
        {
            Settings = settings.Get("DatabaseDirectory") == null
                ? settings.Set("DatabaseDirectory", SystemInfo.Current.ApplicationLocation)
                : settings;
        }

        public IDisposable Subscribe(IObserver<DynamicSettings> observer)
        {
            return _subject.Subscribe(observer);
        }

        public void Dispose()
        {
            _subject.Dispose();
        }
    }
}
