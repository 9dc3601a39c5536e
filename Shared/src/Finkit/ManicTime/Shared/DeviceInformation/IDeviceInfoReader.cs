using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.DeviceInformation
{
    /// <summary>
    /// Source of the DeviceInfo for this device, read asynchronously.
    /// </summary>
    public interface IDeviceInfoReader
    {
        Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken);
    }
}
