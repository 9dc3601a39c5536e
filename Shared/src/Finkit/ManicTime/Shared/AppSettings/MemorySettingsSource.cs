using System;
using System.Reactive.Subjects;

using Finkit.ManicTime.Shared;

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
