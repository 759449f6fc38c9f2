using System;
using System.Threading;
using System.Threading.Tasks;

using Evvovik.LoggingForwarderService.SeriLog;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// Does the caller's part: discovers a client that writes each forwarded line with its level to
    /// the console, in place of a forwarding service.
    /// </summary>
    public class Program : IDiscoverer, ILoggingForwarderClient
    {
        private readonly CountdownEvent _sent = new CountdownEvent(3);

        public static void Main()
        {
            var program = new Program();
            var logger = new LoggerConfiguration()
                .WriteTo.LoggingForwarder(program, period: TimeSpan.FromSeconds(1))
                .CreateLogger();

            logger.Information("Forwarding {Count} entries", 3);
            logger.Warning("Disk {Disk} is almost full", "C:");
            logger.Error(new InvalidOperationException("Connection reset"), "Request {Id} failed", 42);
            logger.Debug("Below the minimum level, never sent");

            // Entries are queued once a period and sent in the background: wait for all three.
            if (!program._sent.Wait(TimeSpan.FromSeconds(30)))
            {
                Console.WriteLine("Timed out before every entry was sent");
            }

            logger.Dispose();
        }

        public Task<ILoggingForwarderClient> GetLoggingForwarderService(CancellationToken cancellationToken)
        {
            return Task.FromResult<ILoggingForwarderClient>(this);
        }

        public Task LogPlainText(string message, LogLevel level, CancellationToken cancellationToken)
        {
            Console.WriteLine(level + ": " + message);
            _sent.Signal();
            return Task.CompletedTask;
        }
    }
}
