/*
 * Read-only record of the kitchen state an order was bumped to, when, and the terminal code
 * recorded with it.
 */
using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History
{
    public sealed class OrderStateHistoryDto
    {
        [JsonProperty("state")]
        public KitchenOrderState BumpState { get; }
        [JsonProperty("changed")]
        public DateTime BumpDate { get; }
        [JsonProperty("terminal")]
        public string TerminalCode { get; }

        /// <summary>
        /// Parameters come in the order date, state, terminal, which differs from the property
        /// order, so positional callers must follow this signature.
        /// </summary>
        public OrderStateHistoryDto(DateTime bumpDate, KitchenOrderState bumpState, string terminalCode)
        {
            BumpDate = bumpDate;
            BumpState = bumpState;
            TerminalCode = terminalCode;
        }
    }
}
