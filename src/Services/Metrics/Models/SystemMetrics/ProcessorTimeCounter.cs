using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     Process
///     % Processor Time
///     Counts the percentage of elapsed time that all process threads used the processor to execution instructions. An
///     instruction is the smallest unit of executable code on the computer.
/// </summary>
internal sealed class ProcessorTimeCounter : IPerformanceCounterMetric, IDisposable
{
    /// <summary>
    /// Opened once and kept, because the percentage is worked out between this instance's
    /// successive samples.
    /// </summary>
    private readonly PerformanceCounter _performanceCounter;

    public ProcessorTimeCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => "Process";
    public string Name => "% Processor Time";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(5d);
    /// <summary>
    /// Summed over all cores, so the value can exceed 100; with 4 cores fully busy it reads about
    /// 400. The first read returns 0.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
