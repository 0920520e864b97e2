/*
 * One line of a kitchen order: which product, how much, its name, its processing status, and
 * deleted, modifier and separate flags. Create fixes the identity and starting values and stamps
 * DateCreated with local now. After that, only the status, the quantity and the deleted flag can
 * change, through UpdateStatus, UpdateProductQuantity and Delete. OrderId links the item to an
 * Order by id only; nothing here adds the item to that order's OrderItems.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class OrderItem : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        public System.Guid Id { get; private set; }
        public System.Guid OrderId { get; private set; }
        public System.Guid ProductId { get; private set; }
        public decimal ProductQuantity { get; private set; }
        public string Name { get; private set; }
        public Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus ProcessingStatus { get; private set; }
        public bool IsDeleted { get; private set; }
        public bool IsModifier { get; private set; }
        public bool IsSeparate { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        private OrderItem()
        {
        }
        private OrderItem(System.Guid itemId, System.Guid orderId, System.Guid productId, decimal productQuantity, string name, Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus processingStatus, bool isDeleted, bool isModifier, bool isSeparate)
        {
            Id = itemId;
            OrderId = orderId;
            ProductId = productId;
            ProductQuantity = productQuantity;
            Name = name;
            ProcessingStatus = processingStatus;
            IsDeleted = isDeleted;
            IsModifier = isModifier;
            IsSeparate = isSeparate;
            DateCreated = System.DateTime.Now;
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem Create(System.Guid itemId, System.Guid orderId, System.Guid productId, decimal productQuantity, string name, Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus processingStatus, bool isDeleted, bool isModifier, bool isSeparate)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.OrderItem(itemId, orderId, productId, productQuantity, name, processingStatus, isDeleted, isModifier, isSeparate);
        }
        public void UpdateStatus(Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus processingStatus)
        {
            ProcessingStatus = processingStatus;
        }
        /// <summary>
        /// Accepts any decimal, including zero or a negative value, without checks.
        /// </summary>
        public void UpdateProductQuantity(decimal productQuantity)
        {
            ProductQuantity = productQuantity;
        }
        /// <summary>
        /// Soft delete: the item stays in memory with IsDeleted true. No method here sets it back
        /// to false, and a second call changes nothing further.
        /// </summary>
        public void Delete()
        {
            IsDeleted = true;
        }
    }
}
