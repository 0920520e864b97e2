namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;

/// <summary>
/// Counter that can also go down, so it shows a current amount; every Increment needs a matching
/// Decrement.
/// </summary>
public interface IManagedCounterMetric : ICounterMetric
{
    void Decrement();
}
