/*
 * Wraps a Windows performance counter for the share of time spent in JIT compilation, with a
 * ten-second log interval. The constructor opens it by category, counter name and provided
 * instance name; Value samples it and Dispose releases it.
 */
using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR JIT
///     % Time in Jit
///     % time spent in JIT compilation
/// </summary>
internal sealed class JitTimeCounter : IPerformanceCounterMetric, IDisposable
{
    private readonly PerformanceCounter _performanceCounter;

    public JitTimeCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR JIT";
    public string Name => "% Time in Jit";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);
    /// <summary>
    /// The percentage comes from the difference between two samples, so the first read returns 0
    /// and each later read covers the time since the previous one.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
