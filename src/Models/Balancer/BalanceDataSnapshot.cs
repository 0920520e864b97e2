/*
 * Holds one BalanceData's lookup tables behind read-only types. The tables cover queue types with
 * every cooking place enabled, queue types per cooking place id, queues per queue type, the group
 * of each queue, groups per source, common codes per queue type id and the empty-source groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer
{
    public sealed class BalanceDataSnapshot
    {
        public ImmutableArray<string> QueueTypesWithAllEnabledCookingPlaces { get; }
        public IReadOnlyDictionary<Guid, string[]> QueueTypesByCookingPlaceIdMap { get; }
        /// <summary>
        /// Lookups by Queue key rely on Queue's own Equals and GetHashCode.
        /// </summary>
        public IReadOnlyDictionary<string, List<Queue>> QueuesByQueueTypeMap { get; }
        public IReadOnlyDictionary<Queue, QueueGroup> QueueGroupByQueueMap { get; }
        public IReadOnlyDictionary<string, List<QueueGroup>> QueueGroupsBySourceMap { get; }
        public IReadOnlyDictionary<string, int> CommonQueueTypeCodeByQueueTypeIdMap { get; }
        public IReadOnlyList<QueueGroup> EmptySourceGroups { get; }

        /// <summary>
        /// Each value is stored as balanceData returns it, and nothing is copied here. The
        /// read-only property types only limit what this class's callers can do, not the owner of
        /// the collections.
        /// </summary>
        public BalanceDataSnapshot(BalanceData balanceData)
        {
            QueueTypesWithAllEnabledCookingPlaces = balanceData.QueueTypesWithAllEnabledCookingPlaces;
            QueueTypesByCookingPlaceIdMap = balanceData.QueueTypesByCookingPlaceIdMap;
            QueuesByQueueTypeMap = balanceData.QueuesByQueueTypeMap;
            QueueGroupByQueueMap = balanceData.QueueGroupByQueueMap;
            QueueGroupsBySourceMap = balanceData.QueueGroupsBySourceMap;
            CommonQueueTypeCodeByQueueTypeIdMap = balanceData.CommonQueueTypeCodeByQueueTypeIdMap;
            EmptySourceGroups = balanceData.EmptySourceGroups;
        }
    }
}
