using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;


namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics {
    public sealed class MetricPublisher : BackgroundService {
        private static readonly TimeSpan                             Interval = TimeSpan.FromSeconds(10);
        private readonly        IReadOnlyList<IMetric>               _allMetrics;
        /// <summary>
        /// Every metric starts due now, so each one is logged on the first pass.
        /// </summary>
        private readonly        Dictionary<IMetric, DateTime>        _nextRunByMetric;
        private readonly        IPluginLogger                        _logger;
        
        public MetricPublisher(IPluginLogger logger, IEnumerable<IMetric> metrics) {
            CheckThat.IsNotNull(logger, nameof (logger));
            _logger      = logger;
            _allMetrics = metrics.ToList().AsReadOnly();
            _nextRunByMetric = _allMetrics.ToDictionary(keySelector: metric => metric, elementSelector: _ => DateTime.UtcNow);
        }
        
        protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
            while (stoppingToken.IsCancellationRequested is false) {
                try {
                    var now = DateTime.UtcNow;
                    
                    foreach (var metric in _allMetrics) {
                        // Metrics are checked only every Interval, so a LogInterval shorter than
                        // ten seconds still logs at most once per pass.
                        if (_nextRunByMetric[metric] > now) {
                            continue;
                        }
                        
                        // The next run is counted from the pass start, not from the log write, so
                        // lateness does not build up; it is set before the write, so a metric that
                        // throws also waits its interval.
                        _nextRunByMetric[metric] = now + metric.LogInterval;
                        LogMetric(metric);
                    }
                    
                    // A cancelled delay throws, and the loop condition then ends the service.
                    await Task.Delay(Interval, stoppingToken);
                }
                catch (OperationCanceledException) {
                    //Service stopped normally. OperationCanceledException can be comes from Task.Delay
                }
                catch (Exception ex) {
                    // A throwing metric is logged and the loop goes on; the pass stops there and
                    // the next pass, started at once, logs the later metrics that are still due.
                    _logger.Error(ex, "Error while logging metric");
                }
            }
        }
        
        public void LogMetric(IMetric metric) {
            object value;
            // Checks run in this order, so a metric with more than one interface is read as the
            // first matching kind; a metric of none of these kinds is never logged.
            if (metric is ICounterMetric counterMetric) {
                value = counterMetric.Value;
            }
            else if (metric is IGaugeMetric gaugeMetric) {
                value = gaugeMetric.Value;
            }
            else if (metric is IPerformanceCounterMetric performanceCounterMetric) {
                value = performanceCounterMetric.Value;
            }
            else {
                return;
            }
            
            // Timestamp uses the round-trip "o" format in UTC, for example
            // 2000-01-01T00:00:00.0000000Z.
            var metricLog = new MetricLog(metricName: metric.Name, timestamp: DateTime.UtcNow.ToString("o"), value: value);
            _logger.Information(JsonConvert.SerializeObject(metricLog));
        }
    }
}
