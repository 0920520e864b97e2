using System;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;

/// <summary>
///     Имена метрик, поддерживаемых плагином.
/// </summary>
public static class BusinessMetricName
{
    // Метрики счётчиков (Counter)
    public static String OrdersTotal = "orders_total";
    /// <summary>
    /// These are public static fields, not constants, so any code can reassign them and change the
    /// name the metric logs under.
    /// </summary>
    public static String OrdersQueuedTotal = "orders_queued_total";
    public static String ExternalCallsTotal = "external_calls_total";

    // Метрики gauge
    // Уменьшается и увеличивается
    public static String PrintTimeAverageMs = "print_time_average_ms";
    public static String QueuesCurrent = "queues_current";
}
