/*
 * Response that lists terminals under the JSON key data. Terminals starts as an empty list, so a
 * response with no terminals added serializes as an empty array rather than null.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public sealed class GetTerminalsResponse : Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response
    {
        [Newtonsoft.Json.JsonPropertyAttribute("data")]
        public System.Collections.Generic.IList<Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.GetTerminalInstanceResponse> Terminals { get; set; } = new System.Collections.Generic.List<Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.GetTerminalInstanceResponse>();
    }
}
