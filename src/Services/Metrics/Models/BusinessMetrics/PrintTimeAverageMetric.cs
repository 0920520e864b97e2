/*
 * Holds the latest average print time as a gauge. SetValue swaps in the new number atomically
 * through Interlocked.Exchange, so the last write wins and no averaging happens here; Value
 * returns what was last set.
 */
using System;
using System.Threading;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models.BusinessMetrics;

/// <summary>
///     Среднее время печати.
/// </summary>
internal sealed class PrintTimeAverageMetric : IGaugeMetric
{
    private double _value;


    public string Name => BusinessMetricName.PrintTimeAverageMs;
    public double Value => _value;
    public TimeSpan LogInterval => TimeSpan.FromSeconds(10d);

    public void SetValue(double value)
    {
        Interlocked.Exchange(ref _value, value);
    }
}
