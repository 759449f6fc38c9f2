/*
 * Checks the LoggingForwarder sink by building Serilog loggers over a fake discoverer whose client
 * records each message and level it receives. Entries arrive on another thread, so each test logs
 * and then polls, through WaitFor or WaitForSent, until the expected entries show up or ten
 * seconds pass. Setting Discoverer.Fail or Client.FailOn makes discovery or sending throw.
 * EnableSelfLog routes Serilog's diagnostics into a queue so tests can count those failure lines.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Xunit;

namespace Evvovik.LoggingForwarderService.SeriLog
{
    // SelfLog is static, so these tests stay in one class and never run in parallel.
    public class LoggingForwarderTests
    {
        [Fact]
        public void RegisterRejectsNullsAndDropsEventsBelowTheDefaultMinimumLevel()
        {
            // The extension is called as a static method so that a null configuration reaches it,
            // and the thrown parameter name is checked.
            Assert.Throws<ArgumentNullException>("sinkConfiguration", () => LoggerConfigurationExtensions.LoggingForwarder(null, new Discoverer()));
            Assert.Throws<ArgumentNullException>("discoverer", () => new LoggerConfiguration().WriteTo.LoggingForwarder(null));

            var discoverer = new Discoverer();
            // The logger itself passes Verbose, so dropping "below" has to come from the sink's
            // default minimum level, which must lie between Debug and Information.
            using (var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.LoggingForwarder(discoverer, period: TimeSpan.FromMilliseconds(50)).CreateLogger())
            {
                logger.Debug("below");
                logger.Information("shown");

                Assert.Equal(new[] { "shown" }, WaitForSent(discoverer, 1).Select(sent => sent.Item1));
            }
        }

        [Fact]
        public void ForwardRendersWithTheFormatProviderAppendsTheExceptionAndMapsEachLevelInOrder()
        {
            var discoverer = new Discoverer();
            var exception = new InvalidOperationException("broken");
            // German culture writes 1.5 as "1,5", so the expected text shows that rendering uses
            // this format provider.
            using (var logger = CreateLogger(discoverer, new CultureInfo("de-DE")))
            {
                logger.Verbose("verbose {Value}", 1.5);
                logger.Debug("debug");
                logger.Information("information");
                logger.Warning("warning");
                logger.Error(exception, "error");
                logger.Fatal("fatal");

                // Expected mapping: Verbose goes to Trace and Fatal to Critical. An exception is
                // added after a newline as "Exception: " plus its string form. Array order
                // requires sending in logging order.
                Assert.Equal(new[]
                {
                    Tuple.Create("verbose 1,5", LogLevel.Trace),
                    Tuple.Create("debug", LogLevel.Debug),
                    Tuple.Create("information", LogLevel.Information),
                    Tuple.Create("warning", LogLevel.Warning),
                    Tuple.Create("error" + Environment.NewLine + "Exception: " + exception, LogLevel.Error),
                    Tuple.Create("fatal", LogLevel.Critical)
                }, WaitForSent(discoverer, 6));
            }

            // With the default five-minute period only Dispose flushes the entry, and it is sent
            // before Dispose returns.
            var flushed = new Discoverer();
            using (var logger = new LoggerConfiguration().WriteTo.LoggingForwarder(flushed).CreateLogger())
            {
                logger.Information("flushed");
            }

            Assert.Equal(new[] { "flushed" }, flushed.Client.Sent.Select(sent => sent.Item1));
        }

        [Fact]
        public void FailedDiscoveryGoesToSelfLogDropsTheEntryAndIsTriedAgain()
        {
            var selfLog = EnableSelfLog();
            var discoverer = new Discoverer { Fail = true };
            using (var logger = CreateLogger(discoverer, null))
            {
                logger.Information("dropped");
                logger.Information("also dropped");
                // The first failure is the up-front discovery, then one for each entry.
                WaitFor(() => selfLog.Count(line => line.Contains("discovery failed")) == 3);
                // Cleared only after all three failures are logged. The earlier entries are not
                // resent, so only "sent" arrives.
                discoverer.Fail = false;
                logger.Information("sent");

                Assert.Equal(new[] { "sent" }, WaitForSent(discoverer, 1).Select(sent => sent.Item1));
            }
        }

        [Fact]
        public void FailedSendGoesToSelfLogAndTheNextEntryIsStillSent()
        {
            var selfLog = EnableSelfLog();
            var discoverer = new Discoverer();
            // Matched against the rendered message, so only the entry "first" throws.
            discoverer.Client.FailOn = "first";
            using (var logger = CreateLogger(discoverer, null))
            {
                logger.Information("first");
                logger.Information("second");

                Assert.Equal(new[] { "second" }, WaitForSent(discoverer, 1).Select(sent => sent.Item1));
                Assert.Contains(selfLog, line => line.Contains("send failed"));
            }
        }

        private static Logger CreateLogger(Discoverer discoverer, IFormatProvider formatProvider)
        {
            // The 50 ms period keeps the tests from waiting for the default period. A Verbose sink
            // minimum lets all six levels through. A null format provider leaves rendering at its
            // default.
            return new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.LoggingForwarder(discoverer, 1000, TimeSpan.FromMilliseconds(50), LogEventLevel.Verbose, formatProvider)
                .CreateLogger();
        }

        private static ConcurrentQueue<string> EnableSelfLog()
        {
            var lines = new ConcurrentQueue<string>();
            // SelfLog is process-wide, so this output stays active after the test ends.
            SelfLog.Enable(lines.Enqueue);
            return lines;
        }

        private static Tuple<string, LogLevel>[] WaitForSent(Discoverer discoverer, int count)
        {
            // Uses at least rather than exactly, so extra entries show up in the returned array
            // and fail the caller's equality check.
            WaitFor(() => discoverer.Client.Sent.Count >= count);
            // Takes a snapshot, so later sends don't change what the caller asserts on.
            return discoverer.Client.Sent.ToArray();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // SpinUntil returns false on timeout, which fails the test instead of letting it hang.
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)));
        }

        private class Discoverer : IDiscoverer
        {
            public readonly Client Client = new Client();
            /// <summary>
            /// Volatile because the test thread sets it while discovery runs on the sending thread.
            /// </summary>
            public volatile bool Fail;

            public Task<ILoggingForwarderClient> GetLoggingForwarderService(CancellationToken cancellationToken)
            {
                if (Fail)
                {
                    // This message is the text the discovery test counts in SelfLog.
                    throw new InvalidOperationException("discovery failed");
                }

                return Task.FromResult<ILoggingForwarderClient>(Client);
            }
        }

        private class Client : ILoggingForwarderClient
        {
            /// <summary>
            /// A concurrent queue because the sending thread adds entries while the test thread
            /// reads them.
            /// </summary>
            public readonly ConcurrentQueue<Tuple<string, LogLevel>> Sent = new ConcurrentQueue<Tuple<string, LogLevel>>();
            public string FailOn;

            public Task LogPlainText(string message, LogLevel level, CancellationToken cancellationToken)
            {
                if (message == FailOn)
                {
                    // The send test looks for this text in SelfLog.
                    throw new InvalidOperationException("send failed");
                }

                Sent.Enqueue(Tuple.Create(message, level));
                return Task.CompletedTask;
            }
        }
    }
}
