/*
 * Turns a plugin configuration into lookup tables for balancing: queue types that use every
 * cooking place, queue types per cooking place, the code of each queue type, groups that have
 * queues but no sources, groups per source, active queues per type and the group of each queue.
 * Create runs UpdateSettings once, later UpdateSettings calls rebuild every table, and Clear
 * empties them. Tables are replaced with new objects and never edited in place, so a table taken
 * earlier keeps its contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer
{
    public sealed class BalanceData
    {
        public ImmutableArray<string> QueueTypesWithAllEnabledCookingPlaces { get; private set; }

        /// <summary>
        /// Keyed by cooking place id, listing the types that name that place. A type with
        /// UseAllCookingPlaces never appears here, only in QueueTypesWithAllEnabledCookingPlaces.
        /// </summary>
        public IReadOnlyDictionary<Guid, string[]> QueueTypesByCookingPlaceIdMap { get; private set; }

        public IReadOnlyDictionary<string, List<Queue>> QueuesByQueueTypeMap { get; private set; }

        /// <summary>
        /// Key equality follows Queue.Comparer.
        /// </summary>
        public IReadOnlyDictionary<Queue, QueueGroup> QueueGroupByQueueMap { get; private set; }

        /// <summary>
        /// Source keys match regardless of case.
        /// </summary>
        public IReadOnlyDictionary<string, List<QueueGroup>> QueueGroupsBySourceMap { get; private set; }

        public IReadOnlyDictionary<string, int> CommonQueueTypeCodeByQueueTypeIdMap { get; private set; }

        /// <summary>
        /// Группы очередей, в которых нет ни одного источника
        /// </summary>
        public IReadOnlyList<QueueGroup> EmptySourceGroups { get; private set; }

        /// <summary>
        /// The constructor is private, so Create is the way in. Running UpdateSettings here fills
        /// every property before the object is handed out.
        /// </summary>
        private BalanceData(PluginConfiguration pluginConfiguration)
        {
            UpdateSettings(pluginConfiguration);
        }

        public static BalanceData Create(PluginConfiguration pluginConfiguration)
        {
            return new BalanceData(pluginConfiguration);
        }

        public void UpdateSettings(PluginConfiguration pluginConfiguration)
        {
            var queueTypes = pluginConfiguration.QueueTypes;

            QueueTypesWithAllEnabledCookingPlaces = queueTypes
                .Where(qt => qt.UseAllCookingPlaces)
                .Select(qt => qt.Id)
                .ToImmutableArray();

            // Example: types A and B both list place P and neither uses all places, which gives P
            // mapped to [A, B]. Types with null CookingPlaces are skipped, and a type that lists P
            // twice puts its id in the array twice.
            QueueTypesByCookingPlaceIdMap = queueTypes
                .Where(qt => !qt.UseAllCookingPlaces && qt.CookingPlaces != null)
                .SelectMany(qt => qt.CookingPlaces.Select(cp => (cp, qt)))
                .GroupBy(x => x.Item1)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Item2.Id).ToArray());

            // Duplicate queue type ids make ToDictionary throw, which leaves the tables above
            // already replaced and the ones below still old.
            CommonQueueTypeCodeByQueueTypeIdMap = queueTypes
                .ToDictionary(qt => qt.Id, qt => qt.Code);

            var queueGroups = pluginConfiguration.QueueGroups;

            // Keeps only non-null groups with at least one queue. This filter feeds
            // EmptySourceGroups alone, while the builders below skip nulls themselves.
            var activeGroups = queueGroups.Where(g => g != null && g.Queues != null && g.Queues.Count > 0);

            EmptySourceGroups = activeGroups
                .Where(qg => qg.Sources == null || qg.Sources.Count == 0)
                .ToList();

            QueueGroupsBySourceMap = BuildQueueGroupsBySourceMap(queueGroups);

            QueuesByQueueTypeMap = BuildQueuesByQueueTypeMap(queueGroups);

            QueueGroupByQueueMap = BuildQueueGroupByQueueMap(queueGroups);
        }

        public void Clear()
        {
            QueueTypesWithAllEnabledCookingPlaces = ImmutableArray<string>.Empty;
            QueueTypesByCookingPlaceIdMap = new Dictionary<Guid, string[]>();
            QueuesByQueueTypeMap = new Dictionary<string, List<Queue>>();
            QueueGroupByQueueMap = new Dictionary<Queue, QueueGroup>();
            QueueGroupsBySourceMap = new Dictionary<string, List<QueueGroup>>();
            CommonQueueTypeCodeByQueueTypeIdMap = new Dictionary<string, int>();
            EmptySourceGroups = new List<QueueGroup>();
        }

        private static Dictionary<string, List<QueueGroup>> BuildQueueGroupsBySourceMap(List<QueueGroup> queueGroups)
        {
            var groupsBySource = new Dictionary<string, List<QueueGroup>>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in queueGroups)
            {
                if (group?.Sources == null)
                {
                    continue;
                }

                foreach (var source in group.Sources)
                {
                    if (!groupsBySource.TryGetValue(source, out var list))
                    {
                        list = new List<QueueGroup>();
                        groupsBySource[source] = list;
                    }

                    // Groups are deduplicated by Code, not by reference. A later group whose code
                    // is already listed for this source is dropped, so the first one in
                    // configuration order stays.
                    if (!list.Any(g => g.Code == group.Code))
                    {
                        list.Add(group);
                    }
                }
            }

            return groupsBySource;
        }

        private static Dictionary<string, List<Queue>> BuildQueuesByQueueTypeMap(List<QueueGroup> queueGroups)
        {
            var queuesByType = new Dictionary<string, List<Queue>>();

            foreach (var group in queueGroups)
            {
                if (group?.Queues == null)
                {
                    continue;
                }

                foreach (var queue in group.Queues)
                {
                    // Null entries, inactive queues and queues without a type are left out, so
                    // balancing never picks them.
                    if (queue == null || !queue.IsActive || queue.TypeId == null)
                    {
                        continue;
                    }

                    // Type ids use the default case-sensitive comparer, unlike the source keys
                    // above.
                    if (!queuesByType.TryGetValue(queue.TypeId, out var list))
                    {
                        list = new List<Queue>();
                        queuesByType[queue.TypeId] = list;
                    }

                    // A queue present in two groups is added once per group.
                    list.Add(queue);
                }
            }

            return queuesByType;
        }

        private static Dictionary<Queue, QueueGroup> BuildQueueGroupByQueueMap(List<QueueGroup> queueGroups)
        {
            var queueGroupByQueue = new Dictionary<Queue, QueueGroup>(Queue.Comparer);

            foreach (var group in queueGroups)
            {
                if (group?.Queues == null)
                {
                    continue;
                }

                foreach (var queue in group.Queues)
                {
                    if (queue != null)
                    {
                        // This uses the indexer, not Add: a queue equal to one seen before
                        // replaces its group, so the last group in configuration order wins.
                        queueGroupByQueue[queue] = group;
                    }
                }
            }

            return queueGroupByQueue;
        }
    }
}
