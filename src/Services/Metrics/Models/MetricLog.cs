/*
 * Holds one metric reading: name, timestamp text and value. The properties are get-only and set
 * once in the constructor.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Models {
    public sealed class MetricLog {
        public string MetricName { get; }
        public string Timestamp  { get; }
        public object Value      { get; }
        
        public MetricLog(string metricName, string timestamp, object value) {
            MetricName = metricName;
            Timestamp  = timestamp;
            Value      = value;
        }
    }
}
