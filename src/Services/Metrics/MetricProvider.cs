/*
 * Holds every injected metric under its Name so a caller can fetch one by name as a counter, gauge
 * or managed counter. Each getter returns the metric only when the name is registered and the
 * stored object is of the requested kind; otherwise it returns null.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;


namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics {
    public sealed class MetricProvider : IMetricProvider {
        private readonly IDictionary<string, IMetric> _metricByName;
        
        public MetricProvider(IEnumerable<IMetric> allMetrics) {
            // Two metrics with the same Name make ToDictionary throw ArgumentException, so metric
            // names must be unique.
            _metricByName = allMetrics.ToDictionary(keySelector: metric => metric.Name, elementSelector: metric => metric);
        }
        
        public ICounterMetric? GetCounter(string counterName) {
            if (_metricByName.TryGetValue(counterName, out var metric) is false) {
                return null;
            }
            
            // A name that exists but belongs to another metric kind also yields null.
            if (metric is not ICounterMetric counterMetric) {
                return null;
            }
            
            return counterMetric;
        }
        
        public IGaugeMetric? GetGauge(string gaugeName) {
            if (_metricByName.TryGetValue(gaugeName, out var metric) is false) {
                return null;
            }
            
            if (metric is not IGaugeMetric gaugeMetric) {
                return null;
            }
            return gaugeMetric;
        }
        
        public IManagedCounterMetric? GetManagedCounter(string counterName) {
            if (_metricByName.TryGetValue(counterName, out var metric) is false) {
                return null;
            }
            
            if (metric is not IManagedCounterMetric managedCounterMetric) {
                return null;
            }
            
            return managedCounterMetric;
        }
    }
}
