using System;

using Finkit.ManicTime.Shared;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// A source of settings; it pushes its new settings whenever they change.
    /// </summary>
    public interface IDynamicSettingsSource : IObservable<DynamicSettings>, IDisposable
    {
        DynamicSettings Settings { get; }
    }
}
