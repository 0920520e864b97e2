/*
 * Counts external calls as a thread-safe total. Increment adds one atomically through Interlocked,
 * and Value reads the running total, which is reported under the external_calls_total name with a
 * ten-second log interval.
 */
using System;
using System.Threading;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.BusinessMetrics;

/// <summary>
///     Количество внешних вызовов, совершенных с вьювера.
/// </summary>
internal sealed class ExternalCallsTotalMetric : ICounterMetric
{
    private long _value;


    public string Name => BusinessMetricName.ExternalCallsTotal;
    public long Value => _value;
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);

    public void Increment()
    {
        Interlocked.Increment(ref _value);
    }
}
