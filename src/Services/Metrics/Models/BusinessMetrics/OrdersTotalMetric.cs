/*
 * Counts incoming orders as a thread-safe total that only grows. Increment adds one atomically
 * through Interlocked, and Value reads the running total, reported under the orders_total name
 * with a ten-second log interval.
 */
using System;
using System.Threading;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.BusinessMetrics;

/// <summary>
///     Общее количество заказов, пришедших в плагин. Без учёта повторов.
/// </summary>
internal sealed class OrdersTotalMetric : ICounterMetric
{
    private long _value;


    public string Name => BusinessMetricName.OrdersTotal;
    public long Value => _value;
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);

    public void Increment()
    {
        Interlocked.Increment(ref _value);
    }
}
