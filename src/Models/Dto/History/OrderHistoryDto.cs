/*
 * Read-only history record of one bumped order: its id and number, the bump time, the order's
 * state at that point, and its items. All values arrive through the constructor and cannot change
 * afterwards; BumpDate goes out under the key "changed".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History
{
    public sealed class OrderHistoryDto
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; }
        [JsonProperty("orderNumber")]
        public int OrderNumber { get; }
        [JsonProperty("changed")]
        public DateTime BumpDate { get; }
        [JsonProperty("state")]
        public OrderStateHistoryDto State { get; }
        [JsonProperty("items")]
        public IReadOnlyCollection<OrderItemHistoryDto> Items { get; }

        public OrderHistoryDto(Guid orderId,
            int orderNumber,
            DateTime bumpDate,
            OrderStateHistoryDto state,
            IReadOnlyCollection<OrderItemHistoryDto> items)
        {
            OrderId = orderId;
            OrderNumber = orderNumber;
            BumpDate = bumpDate;
            State = state;
            // The collection passed in is stored as is, so the caller's instance is shared, not
            // copied.
            Items = items;
        }
    }
}
