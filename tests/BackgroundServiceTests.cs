/*
 * Tests of the plug-in's background work. The metric publisher logs each metric by name. When a
 * metric throws, the publisher logs one error and waits out that metric's interval before trying
 * again. The cache-clearing service, with its clock held a second before the configured clearing
 * time, clears the registered caches and deletes balance results older than the data lifetime. The
 * first test starts the whole plug-in; the other two reset TestHost and build their services by
 * hand from the settings SettingsManager reads. Private classes supply a counting cache, a gauge
 * whose value always throws and a clock that never moves.
 */
using System.IO;
using Brarovo.Front.Api.KdsBalancerPlugin.Database;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.BackgroundServices;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories;
using Brarovo.Front.Api.StandIn;
using Xunit;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Tests
{
    public sealed class BackgroundServiceTests
    {
        [Fact]
        public void PublisherLogsEveryRegisteredMetric()
        {
            using var plugin = TestHost.StartPlugin();

            // Each name is looked for as the JSON property "MetricName":"<name>" inside the host's
            // log lines, so a metric counts as published once any line carries its name.
            foreach (var name in new[] { "orders_total", "orders_queued_total", "external_calls_total", "print_time_average_ms", "queues_current", "Allocated Bytes/sec", "% Processor Time" })
            {
                TestHost.WaitFor(() => Host.LogLines.Any(line => line.Contains($"\"MetricName\":\"{name}\"")), $"metric {name}");
            }
        }

        [Fact]
        public void AMetricThatFailsIsTriedAgainOnlyAfterItsInterval()
        {
            TestHost.Reset();
            var settings = new SettingsManager(PluginContext.Log).GetSettings();
            // The publisher is given only FailingMetric, so any error line in the log can only
            // come from that gauge.
            using var publisher = new MetricPublisher(new PluginLogger(PluginContext.Log, settings), new IMetric[] { new FailingMetric() });

            // A publisher that never pauses after the failure never returns from its start.
            Assert.True(Task.Run(() => publisher.StartAsync(CancellationToken.None)).Wait(TimeSpan.FromSeconds(5)));
            // Half a second leaves room for a retry. With a one-hour LogInterval, a publisher that
            // honours the interval has logged the error exactly once by then.
            Thread.Sleep(500);
            Assert.Single(Host.LogLines, line => line.Contains("Error while logging metric"));
        }

        [Fact]
        public async Task ClearingAtItsHourClearsCachesAndRemovesOldRowsOnly()
        {
            var dataDirectory = TestHost.Reset();
            var settings = new SettingsManager(PluginContext.Log).GetSettings();
            var logger = new PluginLogger(PluginContext.Log, settings);
            var dbContext = new DbContext($"Data Source={Path.Combine(dataDirectory, "Application.db")}", logger, settings);
            await dbContext.InitSchemaAsync();
            var repository = new BalanceResultRepository(dbContext, logger);
            var recent = Guid.NewGuid();
            // This row is one hour younger than DataTtlHours and the next is one hour older, so
            // the lifetime cut falls between them; with a 24-hour lifetime, for example, they are
            // 23 and 25 hours old.
            repository.AddOrUpdate(new BalanceResult(recent, "null", DateTime.Now.AddHours(1 - settings.DataTtlHours)));
            repository.AddOrUpdate(new BalanceResult(Guid.NewGuid(), "null", DateTime.Now.AddHours(-1 - settings.DataTtlHours)));
            var cache = new CountingCache();

            // The clock stands a second before the clearing hour, so the service clears once
            // after a second's wait.
            var clearingTime = DateTime.Today.AddHours(settings.CacheClearingSettings.Hour).AddMinutes(settings.CacheClearingSettings.Minute);
            // The FixedClock returns the same instant on every call, so the service always sees
            // one second before clearingTime.
            using var service = new CacheClearingService(logger, new IHasCache[] { cache }, new FixedClock(clearingTime.AddSeconds(-1)), settings, dbContext);
            await service.StartAsync();

            TestHost.WaitFor(() => cache.Cleared > 0, "cache clearing");
            // Removing rows may finish after the cache is cleared, so it is waited for on its own.
            TestHost.WaitFor(() => repository.GetAll().Count == 1, "old rows removed");
            Assert.Equal(recent, repository.GetAll().Single().KitchenOrderId);
        }

        private sealed class CountingCache : IHasCache
        {
            /// <summary>
            /// A public field so Interlocked.Increment can take it by reference, because the
            /// service clears the cache on another thread than the test reads it from.
            /// </summary>
            public int Cleared;

            public void ClearCache() => Interlocked.Increment(ref Cleared);
        }

        /// <summary>
        /// Reading Value always throws, so every logging attempt for this gauge fails. The one-hour
        /// LogInterval keeps a second attempt outside the test's window.
        /// </summary>
        private sealed class FailingMetric : IGaugeMetric
        {
            public string Name => "failing";

            public TimeSpan LogInterval => TimeSpan.FromHours(1);

            public double Value => throw new InvalidOperationException("The counter is gone.");

            public void SetValue(double value)
            {
            }
        }

        private sealed class FixedClock : TimeProvider
        {
            private readonly DateTimeOffset _now;

            /// <summary>
            /// DateTime.Today-based times are local, so the offset comes from the machine's time
            /// zone; GetUtcNow converts that same instant to UTC.
            /// </summary>
            public FixedClock(DateTime localNow) => _now = new DateTimeOffset(localNow);

            public override DateTimeOffset GetUtcNow() => _now.ToUniversalTime();
        }
    }
}
