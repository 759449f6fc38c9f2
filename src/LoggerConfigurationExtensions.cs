/*
 * Adds a Serilog sink configuration method that builds the forwarding sink and registers it with a
 * minimum level.
 */
using System;

using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace Evvovik.LoggingForwarderService.SeriLog
{
    public static class LoggerConfigurationExtensions 
    {
        public static LoggerConfiguration LoggingForwarder(
            this LoggerSinkConfiguration sinkConfiguration,
            IDiscoverer discoverer,
            int batchSizeLimit = 1000,
            TimeSpan? period = null,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Information, IFormatProvider formatProvider = null)
		{
            if (sinkConfiguration == null)
            {
                throw new ArgumentNullException("sinkConfiguration");
            }

            // A missing period falls back to five minutes, so with the defaults batches of up to
            // 1000 events are emitted on a five-minute period.
            if (period == null)
            {
                period = TimeSpan.FromMinutes(5);
            }

            var sink = new LoggingForwarderServiceSink(batchSizeLimit, period.Value, formatProvider, discoverer);

            // Events below restrictedToMinimumLevel, which is Information unless given, never
            // reach the sink.
            return sinkConfiguration.Sink(sink, restrictedToMinimumLevel);
        }
    }
}
