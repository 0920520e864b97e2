/*
 * Request body for a bump: the terminal code, the order id, and a flag read from the JSON key
 * "clear" and exposed as NeedToClear.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump
{
    public sealed class BumpRequest
    {
        [JsonProperty("terminal")]
        public string TerminalCode { get; set; }

        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("clear")]
        public bool NeedToClear { get; set; }
    }
}
