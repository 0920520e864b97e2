namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;

/// <summary>
/// Metric that counts events; its value only goes up.
/// </summary>
public interface ICounterMetric : IMetric
{
    long Value { get; }

    void Increment();
}
