namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;

/// <summary>
/// Metric whose value is set as a whole, replacing the previous one.
/// </summary>
public interface IGaugeMetric : IMetric
{
    double Value { get; }

    void SetValue(double value);
}
