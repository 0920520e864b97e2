/*
 * Request body with a terminal code and a count, read from the JSON keys terminal and count.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Requests
{
    public sealed class GetTerminalOrdersHistoryRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("terminal")]
        public string TerminalCode { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("count")]
        public int Count { get; set; }
    }
}
