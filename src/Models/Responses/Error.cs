/*
 * Error payload with a description and details, written under the JSON keys description and
 * details.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public class Error
    {
        [Newtonsoft.Json.JsonPropertyAttribute("description")]
        public string Description { get; set; }
        [Newtonsoft.Json.JsonPropertyAttribute("details")]
        public string Details { get; set; }
    }
}
