/*
 * Response carrying a terminal's order history entries under the JSON key orders, plus the error
 * flag and message inherited from Response.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public sealed class GetTerminalOrdersHistoryResponse : Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response
    {
        [Newtonsoft.Json.JsonPropertyAttribute("orders")]
        public System.Collections.Generic.IList<Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History.OrderHistoryDto> OrdersHistory { get; set; }
    }
}
