using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared.Database
{
    public interface IDbConnectionPoolController
    {
        /// <summary>
        /// Waits until every connection is back, closes them and holds new requests until Resume.
        /// </summary>
        Task PauseAsync(CancellationToken cancellationToken);

        void Resume();
    }
}
