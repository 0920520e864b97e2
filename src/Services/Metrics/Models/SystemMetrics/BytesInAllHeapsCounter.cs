using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR Memory
///     # Bytes in all Heaps
///     Bytes of memory used by all generations, excludes bytes taken up by committed but not yet used regions.
/// </summary>
internal sealed class BytesInAllHeapsCounter : IPerformanceCounterMetric, IDisposable
{
    /// <summary>
    /// The counter is opened in the constructor and kept for the object's lifetime, because each
    /// NextValue call compares against the previous sample held by this same instance.
    /// </summary>
    private readonly PerformanceCounter _performanceCounter;

    public BytesInAllHeapsCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        // The instance name must match this process's entry in the ".NET CLR Memory" category, or
        // the constructor throws for an unknown instance.
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR Memory";
    public string Name => "# Bytes in all Heaps";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);
    /// <summary>
    /// For rate and percentage counters the first NextValue call on a fresh instance returns 0, so
    /// the first logged value carries no meaning.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
