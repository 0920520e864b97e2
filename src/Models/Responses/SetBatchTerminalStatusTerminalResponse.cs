/*
 * Per-terminal entry in a batch status result, holding a terminal code and its active flag.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public class SetBatchTerminalStatusTerminalResponse
    {
        [Newtonsoft.Json.JsonPropertyAttribute("code")]
        public string Code { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("isActive")]
        public bool IsActive { get; set; }
    }
}
