using System;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// Collects setting changes and stores them in the sources that can be updated.
    /// </summary>
    public interface IGlobalAppSettingsUpdater : IDisposable
    {
        void Set(string path, object value);

        Task SaveAsync(CancellationToken cancellationToken);
    }
}
