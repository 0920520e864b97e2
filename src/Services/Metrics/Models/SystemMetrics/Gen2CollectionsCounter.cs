using System;
using System.Diagnostics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.SystemMetrics;

/// <summary>
///     .NET CLR Memory
///     # Gen 2 Collections
///     Number of times the generation 2 objects (older generation) are garbage collected since the application started.
/// </summary>
internal sealed class Gen2CollectionsCounter : IPerformanceCounterMetric, IDisposable
{
    /// <summary>
    /// This counter only grows while the process runs, so a 60 second log interval is enough to
    /// follow its trend.
    /// </summary>
    private readonly PerformanceCounter _performanceCounter;

    public Gen2CollectionsCounter(IInstanceNameProvider instanceNameProvider)
    {
        string instanceName = instanceNameProvider.GetInstanceName();
        _performanceCounter = new PerformanceCounter(
            Category,
            Name,
            instanceName);
    }


    public string Category => ".NET CLR Memory";
    public string Name => "# Gen 2 Collections";
    public TimeSpan LogInterval => TimeSpan.FromSeconds(60d);
    /// <summary>
    /// A raw cumulative count that returns its real value on the first read, unlike the rate-based
    /// counters.
    /// </summary>
    public float Value => _performanceCounter.NextValue();

    public void Dispose()
    {
        _performanceCounter?.Dispose();
    }
}
