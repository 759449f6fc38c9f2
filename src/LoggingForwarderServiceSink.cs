/*
 * Forwards Serilog events to a discovered logging-forwarder client in the background. The periodic
 * batching base hands batches to EmitBatchAsync, which renders each event into a SinkLog and
 * queues it on a blocking collection. A single task started by the constructor consumes that
 * queue, asks the IDiscoverer for a client when it has none, and sends each entry as plain text
 * with a converted level. Failures in discovery or sending go to Serilog's SelfLog instead of
 * propagating. Dispose completes the queue and waits for the task before releasing the token
 * source and the queue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.PeriodicBatching;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Evvovik.LoggingForwarderService.SeriLog
{
    public class LoggingForwarderServiceSink : PeriodicBatchingSink
    {
        private readonly IFormatProvider _formatProvider;
        private readonly IDiscoverer _discoverer;
        /// <summary>
        /// Set only by the sending task; it stays null until discovery returns a client, and once
        /// set it is reused for every later entry.
        /// </summary>
        private ILoggingForwarderClient _client;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly BlockingCollection<SinkLog> _logs;
        private Task _sendingTask;
        private bool _disposed;

        public LoggingForwarderServiceSink(int batchSizeLimit, TimeSpan period, IFormatProvider formatProvider, IDiscoverer discoverer) : base(batchSizeLimit, period)
        {
            // Only the discoverer is required; a null formatProvider is passed on as is to
            // RenderMessage.
            if (discoverer == null)
            {
                throw new ArgumentNullException("discoverer");
            }

            _formatProvider = formatProvider;
            _discoverer = discoverer;
            _cancellationTokenSource = new CancellationTokenSource();
            _logs = new BlockingCollection<SinkLog>();
            // The sending task starts in the constructor, so it runs before any batch arrives and
            // lasts until Dispose completes the queue and the task has drained it.
            StartSendingProcess(_cancellationTokenSource.Token);
        }

        private void StartSendingProcess(CancellationToken cancellationToken)
        {
            _sendingTask = Task.Run(async () =>
           {
               // Discovery is tried once before the first entry, so a client may already be ready
               // when the first batch arrives.
               if (_client == null)
               {
                   _client = await GetClient(cancellationToken);
               }

               foreach (var logEntry in _logs.GetConsumingEnumerable(cancellationToken))
               {
                   // The client is read into a local so that the do loop below sends every drained
                   // entry through the same instance.
                   var client = _client ?? (await GetClient(cancellationToken));
                   
                   // If discovery returned null, the entry just taken is not sent and the do loop
                   // runs only once.
                   if (client != null)
                   {
                       _client = client;
                   }

                   // The foreach variable is read-only, so a copy is needed to serve as the out
                   // target of TryTake.
                   var localLogEntry = logEntry;

                   // After each send, queued entries are drained without blocking until the queue
                   // is empty or cancellation is requested; without a client, the next entry tries
                   // discovery again.
                   do
                   {
                       try
                       {
                           if (client != null)
                           {
                               // Example: message "Started" with an exception becomes "Started", a
                               // newline, "Exception: " and the exception text; with no exception,
                               // adding null leaves "Started" unchanged.
                               await 
                                   client.LogPlainText(localLogEntry.Message + (localLogEntry.Exception == null ? null : Environment.NewLine + "Exception: " + localLogEntry.Exception), 
                                    ConvertLevel(localLogEntry.Level), 
                                    _cancellationTokenSource.Token);
                           }
                       }
                       catch (Exception e)
                       {
                           // A failed send is written to SelfLog and that entry is dropped;
                           // draining continues with the next entry.
                           SelfLog.WriteLine(e.ToString());
                       }
                   }
                   while (client != null && !cancellationToken.IsCancellationRequested && _logs.TryTake(out localLogEntry));
               }
           }, cancellationToken);
        }

        /// <summary>
        /// Maps Serilog levels to Microsoft.Extensions.Logging levels, with Verbose becoming Trace
        /// and Fatal becoming Critical; any other value becomes None.
        /// </summary>
        private LogLevel ConvertLevel(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                    return LogLevel.Trace;
                case LogEventLevel.Debug:
                    return LogLevel.Debug;
                case LogEventLevel.Information:
                    return LogLevel.Information;
                case LogEventLevel.Warning:
                    return LogLevel.Warning;
                case LogEventLevel.Error:
                    return LogLevel.Error;
                case LogEventLevel.Fatal:
                    return LogLevel.Critical;
                default:
                    return LogLevel.None;
            }
        }

        /// <summary>
        /// Any exception from discovery, including cancellation, is written to SelfLog and turned
        /// into null, which callers treat as having no client.
        /// </summary>
        private async Task<ILoggingForwarderClient> GetClient(CancellationToken cancellationToken)
        {
            try
            {
                return await _discoverer.GetLoggingForwarderService(cancellationToken);
            }
            catch (Exception e)
            {
                SelfLog.WriteLine(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Events are rendered with the format provider here and only queued; the completed task
        /// lets the base class move on without waiting for any send.
        /// </summary>
        protected override Task EmitBatchAsync(IEnumerable<LogEvent> events)
        {
            foreach (var logEvent in events)
            {
                _logs.Add(new SinkLog(logEvent.Level, logEvent.RenderMessage(_formatProvider), logEvent.Exception));
            }

            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            // The base class flushes its last batch into the queue first, and disposes this sink once
            // more as its own target; the first call through completes the queue, and the sending
            // task sends what is queued and ends.
            base.Dispose(disposing);
            // The flag makes the repeated call return early, so the queue is completed and the
            // task waited on only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Completing the queue lets GetConsumingEnumerable end once it is empty, which is what
            // allows Wait to return.
            _logs.CompleteAdding();
            _sendingTask.Wait();

            // These are released only after the task has ended, because the task still uses both
            // the token and the queue.
            _cancellationTokenSource.Dispose();
            _logs.Dispose();
        }

        /// <summary>
        /// Holds what the sending task needs from an event: its level, rendered text and exception.
        /// </summary>
        private class SinkLog
        {
            public LogEventLevel Level { get; }
            public string Message { get; }
            public Exception Exception { get; }

            public SinkLog(LogEventLevel level, string message, Exception exception)
            {
                Level = level;
                Message = message;
                Exception = exception;
            }
        }
    }
}
