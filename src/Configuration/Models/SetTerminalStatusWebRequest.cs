/*
 * JSON body that pairs a terminal code with a boolean status under camel-case property names.
 */
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models
{
    public sealed class SetTerminalStatusWebRequest
    {
        [JsonProperty("terminalCode")]
        public string TerminalCode { get; set; }

        [JsonProperty("status")]
        public bool Status { get; set; }
    }
}
