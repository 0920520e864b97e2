using System;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Keeps the combo tag of each kitchen order item, by item id.
    /// </summary>
    public interface IComboTagService
    {
        void AddOrUpdate(Guid kitchenOrderItemId, string comboTag);

        void RemoveKitchenOrderItemsComboTag(IKitchenOrder kitchenOrder);

        string TryGetComboTag(Guid kitchenOrderItemId);
    }
}
