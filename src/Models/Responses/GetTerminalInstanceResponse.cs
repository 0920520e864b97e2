/*
 * One terminal in a listing. The JSON key enabled maps to IsActive, while code and name keep their
 * own names.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public sealed class GetTerminalInstanceResponse
    {
        [Newtonsoft.Json.JsonPropertyAttribute("enabled")]
        public bool IsActive { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("code")]
        public string Code { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("name")]
        public string Name { get; set; }
    }
}
