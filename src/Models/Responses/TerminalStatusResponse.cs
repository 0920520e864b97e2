/*
 * Response describing one terminal's identity, active flag, mode string and display options, on
 * top of the error flag and message from Response. Unlike the other responses, none of its own
 * properties carry a JsonProperty name. They therefore serialize under their property names, as
 * the serializer settings decide. OrderSourceToShow stays null unless it is set.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses
{
    public sealed class TerminalStatusResponse : Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses.Response
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool ShowOrderSource { get; set; }
        public System.Collections.Generic.List<string> OrderSourceToShow { get; set; }
        public bool ShowOrderType { get; set; }
        public bool ShowOrderSection { get; set; }
        public bool ShowOrderItemPackingType { get; set; }
        public bool ShowQueueCode { get; set; }
        public bool ShowNonRevenuePayments { get; set; }
        public bool ShowCancelledOrders { get; set; }
        public string TerminalMode { get; set; }
        public bool BumpAllMultiOrders { get; set; }
        public bool ShowTagForDishesInTheCombo { get; set; }
        public bool ShowEmptyOrders { get; set; }
    }
}
