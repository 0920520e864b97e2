/*
 * Response for a single terminal status change. It adds the terminal's id, code, name and active
 * flag to the error flag and message inherited from Response; the id is a string here.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public sealed class SetTerminalStatusResponse : Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response
    {
        [Newtonsoft.Json.JsonPropertyAttribute("id")]
        public string TerminalId { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("code")]
        public string TerminalCode { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        public string TerminalName { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("isActive")]
        public bool IsActive { get; set; }
    }
}
