/*
 * Groups one order's kitchen items that share a common queue type code and go to one queue. Flags
 * record whether the group can be balanced and whether it is finished. Merge appends another
 * group's items and copies that group's flags, so Finish can be undone by merging a group whose
 * IsFinished is false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem
{
    public sealed class KitchenOrderItemGroupsByOrderBalanceInfo
    {
        public KitchenOrderItemGroupsByOrderBalanceInfo(string queueTypeId, int commonQueueTypeCode, List<KitchenOrderItemInfo> kitchenOrderItemInfos, QueueData queueData, bool canBeBalanced)
        {
            QueueTypeId = queueTypeId;
            CommonQueueTypeCode = commonQueueTypeCode;
            CanBeBalanced = canBeBalanced;
            KitchenOrderItemInfos = kitchenOrderItemInfos;
            QueueData = queueData;
        }

        public string QueueTypeId { get; }
        public int CommonQueueTypeCode { get; }
        public bool CanBeBalanced { get; private set; }
        /// <summary>
        /// JsonProperty lets Newtonsoft.Json set this private setter when deserialising, so the
        /// finished flag survives a round trip.
        /// </summary>
        [JsonProperty]
        public bool IsFinished { get; private set; }

        public List<KitchenOrderItemInfo> KitchenOrderItemInfos { get; }
        public QueueData QueueData { get; }

        public void Finish() => IsFinished = true;

        public void Merge(KitchenOrderItemGroupsByOrderBalanceInfo another)
        {
            foreach (var item in another.KitchenOrderItemInfos)
            {
                KitchenOrderItemInfos.Add(item);
            }

            IsFinished = another.IsFinished;
            CanBeBalanced = another.CanBeBalanced;
        }
    }
}
