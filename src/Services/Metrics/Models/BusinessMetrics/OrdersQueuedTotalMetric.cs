/*
 * Counts orders put into the print queue as a thread-safe total. Increment adds one atomically
 * through Interlocked, and Value reads the running total, reported under orders_queued_total with
 * a ten-second log interval.
 */
using System;
using System.Threading;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.BusinessMetrics;

/// <summary>
///     Количество заказов, попавших в очередь печати.
/// </summary>
internal sealed class OrdersQueuedTotalMetric : ICounterMetric
{
    private long _value;


    public string Name => BusinessMetricName.OrdersQueuedTotal;
    public long Value => _value;
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);

    public void Increment()
    {
        Interlocked.Increment(ref _value);
    }
}
