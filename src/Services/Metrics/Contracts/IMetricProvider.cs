namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts {
    /// <summary>
    /// Finds a registered metric by name and kind; null when there is no metric of that kind under
    /// the name.
    /// </summary>
    public interface IMetricProvider {
        ICounterMetric? GetCounter(string counterName);

        IGaugeMetric? GetGauge(string gaugeName);

        IManagedCounterMetric? GetManagedCounter(string counterName);
    }
}
