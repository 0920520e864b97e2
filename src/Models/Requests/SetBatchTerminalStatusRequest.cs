/*
 * Request body listing terminal codes to disable and to enable, plus a flag saying whether a
 * rebalance is required. Either list stays null when its JSON key is absent.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Requests
{
    public class SetBatchTerminalStatusRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("disableTerminals")]
        public System.Collections.Generic.List<string> DisableTerminals { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("enableTerminals")]
        public System.Collections.Generic.List<string> EnableTerminals { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("isRebalanceRequired")]
        public bool IsRebalanceRequired { get; set; }
    }
}
