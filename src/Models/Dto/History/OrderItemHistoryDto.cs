/*
 * Read-only record of one item in an order's history: item id, product id and name, set once
 * through the constructor and serialized under "id", "product_id" and "name".
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History
{
    public sealed class OrderItemHistoryDto
    {
        [JsonProperty("id")]
        public Guid Id { get; }
        [JsonProperty("product_id")]
        public Guid ProductId { get; }
        [JsonProperty("name")]
        public string Name { get; }

        public OrderItemHistoryDto(Guid id, Guid productId, string name)
        {
            Id = id;
            ProductId = productId;
            Name = name;
        }
    }
}
