using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR LocksAndThreads
///     # of current logical Threads
///     Hill Climbing-regulated thread pool's thread count. This is the total number of worker threads.
/// </summary>
internal sealed class LogicalThreadsCounter : IPerformanceCounterMetric, IDisposable
{
    /// <summary>
    /// Opened once against the process instance named by the provider, so the value reflects this
    /// process only.
    /// </summary>
    private readonly PerformanceCounter _performanceCounter;

    public LogicalThreadsCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR LocksAndThreads";
    public string Name => "# of current logical Threads";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(30d);
    /// <summary>
    /// An instantaneous count, so each read is meaningful on its own without an earlier sample.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
