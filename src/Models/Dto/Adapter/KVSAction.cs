/*
 * Pairs a terminal code with the PredicateResolution that applies on that terminal; the resolution
 * is read from the JSON key "accessLevel".
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class KVSAction
    {
        [JsonProperty("terminalCode")]
        public string TerminalCode { get; set; }
        [JsonProperty("accessLevel")]
        public PredicateResolution Resolution { get; set; }
    }
}
