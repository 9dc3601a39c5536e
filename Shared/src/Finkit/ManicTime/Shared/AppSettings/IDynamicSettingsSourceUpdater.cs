using System.Threading;
using System.Threading.Tasks;

using Finkit.ManicTime.Shared;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// A settings source that can store changed settings.
    /// </summary>
    public interface IDynamicSettingsSourceUpdater
    {
        Task UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken);
    }
}
