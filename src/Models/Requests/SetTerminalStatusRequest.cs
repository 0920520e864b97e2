/*
 * Request body that sets one terminal, given by code, active or inactive; the JSON keys are code
 * and active.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Requests
{
    public sealed class SetTerminalStatusRequest
    {
        [Newtonsoft.Json.JsonPropertyAttribute("code")]
        public string TerminalCode { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("active")]
        public bool IsActive { get; set; }
    }
}
