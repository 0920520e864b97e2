/*
 * Adapter-side JSON form of a kitchen order: its items, per-terminal actions, queue placement,
 * kitchen state, the order's own status, and flags for deletion, payment and clearing. Keys mix
 * camelCase and snake_case, so each JsonProperty name must stay exactly as written for the JSON to
 * keep matching.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class KitchenOrderData
    {
        [JsonProperty("kitchenOrderId")]
        public Guid KitchenOrderId { get; set; }
        [JsonProperty("actions")]
        public List<KVSAction> Actions { get; set; }
        [JsonProperty("items")]
        public List<KitchenOrderItemData> Items { get; set; }
        [JsonProperty("state")]
        public KitchenOrderState State { get; set; }
        /// <summary>
        /// Queues holds a list of queue records while Queue below holds a single one; both are
        /// serialized, under "queues" and "queue".
        /// </summary>
        [JsonProperty("queues")]
        public IList<KitchenOrderQueueData> Queues { get; set; }

        /// <summary>
        /// Still written and read under "hash" despite the Obsolete marker.
        /// </summary>
        [Obsolete]
        [JsonProperty("hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Deleted items are listed apart from Items and carry only an id and a state code.
        /// </summary>
        [JsonProperty("deleted_items")]
        public List<DeletedItemState> DeletedItems { get; set; }
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
        [JsonProperty("paid")]
        public bool Paid { get; set; }
        [JsonProperty("order_state")]
        public OrderStatus OrderState { get; set; }
        [JsonProperty("clear")]
        public bool Clear { get; set; }
        [JsonProperty("queue")]
        public KitchenOrderQueueData Queue { get; set; }
    }
}
