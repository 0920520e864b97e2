namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;

/// <summary>
/// Metric read from a Windows performance counter of the plugin's process; Name is the counter
/// name within Category.
/// </summary>
internal interface IPerformanceCounterMetric : IMetric
{
    string Category { get; }

    float Value { get; }
}
