using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR Memory
///     % Time in GC
///     % time spent in garbage collection since the last GC.
///     This counter is usually an indicator of the work done by the Garbage Collector on behalf of the application to
///     collect and compact memory.
///     This counter is not an average over time; it displays the difference between the values observed in the last two
///     samples divided by the duration of the last two samples.
/// </summary>
internal sealed class GcTimeCounter : IPerformanceCounterMetric, IDisposable
{
    /// <summary>
    /// Kept for the whole lifetime because the value is computed from the difference between this
    /// instance's last two samples.
    /// </summary>
    private readonly PerformanceCounter _performanceCounter;

    public GcTimeCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        // Category, Name and the instance name are all passed to the constructor, so a wrong
        // instance name fails right here rather than on a later read.
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR Memory";
    public string Name => "% Time in GC";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);
    /// <summary>
    /// The first read after construction yields 0, since there is no earlier sample to take a
    /// difference against.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
