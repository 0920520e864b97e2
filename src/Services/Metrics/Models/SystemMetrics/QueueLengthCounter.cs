/*
 * Wraps a Windows performance counter for the current queue length in the LocksAndThreads
 * category, with a five-second log interval. The constructor opens the counter by category,
 * counter name and provided instance name; Value reads it through NextValue and Dispose releases
 * it.
 */
using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR LocksAndThreads
///     Current Queue Length
/// </summary>
internal sealed class QueueLengthCounter : IPerformanceCounterMetric, IDisposable
{
    private readonly PerformanceCounter _performanceCounter;

    public QueueLengthCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        // If the category, counter or instance doesn't exist on the machine, the
        // PerformanceCounter constructor throws, so creating this object fails.
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR LocksAndThreads";
    public string Name => "Current Queue Length";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(5d);
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
