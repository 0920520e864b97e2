/*
 * Wraps a Windows performance counter for managed lock contention rate and samples it with a
 * five-second log interval. The constructor opens the counter by category, counter name and the
 * instance name from the provider, and Value takes a fresh sample on each read. Dispose releases
 * the counter.
 */
using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR LocksAndThreads
///     Contention Rate / sec
///     Rate at which threads in the runtime attempt to acquire a managed lock unsuccessfully.
/// </summary>
internal sealed class ContentionRateCounter : IPerformanceCounterMetric, IDisposable
{
    private readonly PerformanceCounter _performanceCounter;

    public ContentionRateCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        // Category and Name are fixed expression-bodied properties, so they can be used here
        // before any field is set.
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR LocksAndThreads";
    public string Name => "Contention Rate / sec";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(5d);
    /// <summary>
    /// This is a rate counter that needs two samples, so the first NextValue returns 0.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
