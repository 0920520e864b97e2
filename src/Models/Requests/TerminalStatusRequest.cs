/*
 * Request body carrying a single terminal code under the JSON key code.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Requests
{
    public sealed class TerminalStatusRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("code")]
        public string Code { get; set; }
    }
}
