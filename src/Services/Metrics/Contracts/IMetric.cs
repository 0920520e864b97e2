using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;

/// <summary>
/// Named plugin metric that the metric publisher logs every LogInterval.
/// </summary>
public interface IMetric
{
    string Name { get; }

    TimeSpan LogInterval { get; }
}
