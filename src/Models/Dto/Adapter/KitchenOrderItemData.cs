/*
 * JSON form of one item within a kitchen order, with its terminal actions and a deletion flag.
 * ParentItemId is nullable and stays null when the JSON gives no parent item id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class KitchenOrderItemData
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("actions")]
        public List<KVSAction> Actions { get; set; }
        [JsonProperty("parentItemId")]
        public Guid? ParentItemId { get; set; }
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
    }
}
