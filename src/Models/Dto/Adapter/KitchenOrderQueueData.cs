/*
 * Places an order in the queue setup by codes. The key "query_type_code" feeds
 * CommonQueueTypeCode, an int, while "queue_type_code" feeds PersonalQueueTypeCode, a string, so
 * the two similar keys must not be swapped.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class KitchenOrderQueueData
    {
        [JsonProperty("query_type_code")]
        public int CommonQueueTypeCode { get; set; }
        [JsonProperty("queue_type_code")]
        public string PersonalQueueTypeCode { get; set; }
        [JsonProperty("group_code")]
        public int GroupCode { get; set; }
        [JsonProperty("queue_code")]
        public int QueueCode { get; set; }
    }
}
