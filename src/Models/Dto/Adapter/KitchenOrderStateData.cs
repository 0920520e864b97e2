/*
 * Carries the state history of a whole order under "states" and, under "item_states", the per-item
 * states, each with its own history.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class KitchenOrderStateData
    {
        [JsonProperty("states")]
        public List<StateHistory> StateHistory { get; set; }
        [JsonProperty("item_states")]
        public List<KitchenItemState> ItemStates { get; set; }
    }
}
