/*
 * One entry in a state history: the integer state, the time it changed with its UTC offset kept by
 * DateTimeOffset, and the terminal code recorded with it.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class StateHistory
    {
        [JsonProperty("state")]
        public int State { get; set; }
        [JsonProperty("changed")]
        public DateTimeOffset DateChanged { get; set; }
        [JsonProperty("terminal")]
        public string TerminalCode { get; set; }
    }
}
