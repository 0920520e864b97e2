using System;
using System.Threading;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.BusinessMetrics;

/// <summary>
///     Количество очередей печати на данный момент (созданных после запуска плагина и ещё не очищенных).
/// </summary>
internal sealed class QueuesCurrent : IManagedCounterMetric
{
    /// <summary>
    /// Goes up and down through Interlocked, so every Increment needs a matching Decrement for the
    /// count to stay right.
    /// </summary>
    private long _value;


    public string Name => BusinessMetricName.QueuesCurrent;
    public long Value => _value;
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);

    public void Increment()
    {
        Interlocked.Increment(ref _value);
    }

    public void Decrement()
    {
        Interlocked.Decrement(ref _value);
    }
}
