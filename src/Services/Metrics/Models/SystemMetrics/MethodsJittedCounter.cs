using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR JIT
///     # of Methods JITted
///     Total number of methods just-in-time compiled since the application started (does not include those precompiled
///     images).
/// </summary>
internal sealed class MethodsJittedCounter : IPerformanceCounterMetric, IDisposable
{
    /// <summary>
    /// Reports a running total since process start, so the logged value never goes down while the
    /// process lives.
    /// </summary>
    private readonly PerformanceCounter _performanceCounter;

    public MethodsJittedCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR JIT";
    public string Name => "# of Methods JITted";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(60d);
    /// <summary>
    /// Read at a 60 second interval because this total changes little once startup is over.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
