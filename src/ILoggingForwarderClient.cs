using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// Sends one plain-text log entry to the forwarding service.
    /// </summary>
    public interface ILoggingForwarderClient
    {
        Task LogPlainText(string message, LogLevel level, CancellationToken cancellationToken);
    }
}
