/*
 * Samples this process's managed allocation rate from a performance counter. The counter instance
 * comes from the injected name provider, and Dispose releases the counter.
 */
using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;


namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics {
    /// <summary>
    /// <para><see href="https://stackoverflow.com/questions/18074657/how-to-monitor-memory-gc-allocations-rate-per-second-using-performancecounter-in">Source</see>.</para>
    /// Small object heap (SOH) and Large object heap (LOH).
    /// </summary>
    internal sealed class AllocatedBytesPerSecCounter : IPerformanceCounterMetric {
        private readonly PerformanceCounter _performanceCounter;
        
        public AllocatedBytesPerSecCounter(IInstanceNameProvider instanceNameProvider) {
            string instanceName       = instanceNameProvider.GetInstanceName();
            // The property initializers for Category and Name run before this body, so both
            // already hold their values here.
            _performanceCounter = new PerformanceCounter(Category, Name, instanceName);
        }
        
        public void Dispose() {
            _performanceCounter?.Dispose();
        }
        
        public string Category { get; } = ".NET CLR Memory";
        public string Name     { get; } = "Allocated Bytes/sec";

        /// <summary>
        /// MetricPublisher checks for due metrics only after its 10-second delay, so this 5-second
        /// interval gives about one reading every 10 seconds.
        /// </summary>
        public TimeSpan LogInterval => TimeSpan.FromSeconds(5);
        public float Value => _performanceCounter.NextValue();
    }
}
