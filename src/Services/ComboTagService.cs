/*
 * Keeps a thread-safe, in-memory map from kitchen order item id to combo tag, written one item at
 * a time and cleared one order at a time.
 */
using Brarovo.Front.Api.Data.Kitchen;
using System;
using System.Collections.Concurrent;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public class ComboTagService : IComboTagService
    {
        private readonly ConcurrentDictionary<Guid, string> _map = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Indexer assignment overwrites any earlier tag for the same item, and a null tag is
        /// stored as it is.
        /// </summary>
        public void AddOrUpdate(Guid kitchenOrderItemId, string comboTag)
            => _map[kitchenOrderItemId] = comboTag;

        public void RemoveKitchenOrderItemsComboTag(IKitchenOrder kitchenOrder)
        {
            foreach (var item in kitchenOrder.Items)
            {
                // Items that were never tagged are skipped without error.
                _map.TryRemove(item.Id, out _);
            }
        }

        public string TryGetComboTag(Guid kitchenOrderItemId)
        {
            // When the item has no entry, tag stays null, so null is returned.
            _map.TryGetValue(kitchenOrderItemId, out string tag);
            return tag;
        }
    }
}
