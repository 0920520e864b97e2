/*
 * JSON shape for one kitchen item's state: its id, the product and quantity it stands for, its
 * name, and the list of state changes stored under "states".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class KitchenItemState
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("states")]
        public List<StateHistory> StateHistory { get; set; }

        [JsonProperty("productId")]
        public Guid ProductId { get; set; }
        /// <summary>
        /// Decimal, so fractional quantities such as 0.5 keep their exact value.
        /// </summary>
        [JsonProperty("productQty")]
        public decimal ProductQuantity { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
