/*
 * Plain mutable record that ties an order item to a terminal code and an item hash. DateCreated
 * defaults to local now at construction but can be overwritten.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class OrderItemSlip : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid OrderItemId { get; set; }
        public string TerminalCode { get; set; }
        public string ItemHash { get; set; }
        public System.DateTime DateCreated { get; set; } = System.DateTime.Now;
    }
}
