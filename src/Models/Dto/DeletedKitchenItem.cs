/*
 * Immutable pair of a kitchen item id and its processing status. The public constructor fixes both
 * values, and the private parameterless one leaves them at their defaults.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto
{
    public sealed class DeletedKitchenItem
    {
        public System.Guid ItemId { get; }
        public Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        private DeletedKitchenItem()
        {
        }
        public DeletedKitchenItem(System.Guid itemId, Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus processingStatus)
        {
            ItemId = itemId;
            ProcessingStatus = processingStatus;
        }
    }
}
