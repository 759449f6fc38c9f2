using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// Finds the forwarding client; the library's caller supplies the implementation.
    /// </summary>
    public interface IDiscoverer
    {
        Task<ILoggingForwarderClient> GetLoggingForwarderService(CancellationToken cancellationToken);
    }
}
