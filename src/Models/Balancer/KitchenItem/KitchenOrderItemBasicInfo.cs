/*
 * Immutable snapshot of a kitchen item's id, cooking place, processing status and name, all set
 * once in the constructor. Equality through Comparer looks only at Id, so two snapshots of one
 * item with different statuses or names count as the same item, for example in a HashSet or
 * Distinct built with that comparer.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem
{
    /// <summary>
    /// What the balancer needs of a kitchen item to pick its queues. Items are told apart by Id.
    /// </summary>
    public sealed class KitchenOrderItemBasicInfo
    {
        public static IEqualityComparer<KitchenOrderItemBasicInfo> Comparer { get; } = new IdComparer();

        public KitchenOrderItemBasicInfo(Guid id, Guid cookingPlace, KitchenOrderItemProcessingStatus processingStatus, string name)
        {
            Id = id;
            CookingPlace = cookingPlace;
            ProcessingStatus = processingStatus;
            Name = name;
        }

        public Guid Id { get; }

        public Guid CookingPlace { get; }

        public KitchenOrderItemProcessingStatus ProcessingStatus { get; }

        public string Name { get; }

        public override string ToString() => $"{Name} ({Id}), место приготовления {CookingPlace}, статус {ProcessingStatus}";

        private sealed class IdComparer : IEqualityComparer<KitchenOrderItemBasicInfo>
        {
            /// <summary>
            /// Two nulls compare equal through the lifted Guid? comparison, and a null and a
            /// non-null item never do.
            /// </summary>
            public bool Equals(KitchenOrderItemBasicInfo x, KitchenOrderItemBasicInfo y) => x?.Id == y?.Id;

            public int GetHashCode(KitchenOrderItemBasicInfo obj) => obj.Id.GetHashCode();
        }
    }
}
