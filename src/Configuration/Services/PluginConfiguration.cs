using System.Collections.Generic;

using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    /// <summary>
    /// Holds the lists by reference; no copy is made of the lists passed in.
    /// </summary>
    public sealed class PluginConfiguration
    {
        /// <summary>
        /// Private and marked for Json.NET so the file round-trips while callers go through
        /// CreateFrom.
        /// </summary>
        [JsonConstructor]
        private PluginConfiguration(
            List<QueueGroup> queueGroups,
            List<QueueType> queueTypes,
            List<Terminal> terminals)
        {
            QueueGroups = WithoutNullEntries(queueGroups);
            QueueTypes = queueTypes;
            Terminals = terminals;
        }

        /// <summary>
        /// Gets list that contains KDS queue groups.
        /// </summary>
        public List<QueueGroup> QueueGroups { get; private set; }

        /// <summary>
        /// Gets list that contains KDS queue types.
        /// </summary>
        public List<QueueType> QueueTypes { get; private set; }

        /// <summary>
        /// Gets list that contains KDS terminals.
        /// </summary>
        public List<Terminal> Terminals { get; private set; }

        /// <summary>
        /// Creates new configuration based on <see cref="KdsConfigResponse"/> request.
        /// </summary>
        /// <param name="kdsConfigResponse"></param>
        public static PluginConfiguration CreateFrom(KdsConfigResponse kdsConfigResponse)
        {
            // Requires non-null Data; the lists themselves may be null or empty here, since
            // validity is checked only by IsInvalid.
            return new PluginConfiguration(
                kdsConfigResponse.Data.QueueGroups,
                kdsConfigResponse.Data.QueueTypes,
                kdsConfigResponse.Data.Terminals);
        }

        /// <summary>
        /// Updates configuration with new data.
        /// </summary>
        internal void Update(
            List<QueueGroup> queueGroups,
            List<Terminal> terminals,
            List<QueueType> queueTypes = null)
        {
            this.QueueGroups = WithoutNullEntries(queueGroups);
            this.Terminals = terminals;

            if (queueTypes != null)
            {
                this.QueueTypes = queueTypes;
            }
        }

        /// <summary>
        /// Removes null groups and null queues from the lists themselves and gives a group without
        /// a queue list an empty one, so no reader of the configuration meets a null there.
        /// </summary>
        private static List<QueueGroup> WithoutNullEntries(List<QueueGroup> queueGroups)
        {
            queueGroups?.RemoveAll(group => group == null);
            queueGroups?.ForEach(group =>
            {
                group.Queues ??= new List<Queue>();
                group.Queues.RemoveAll(queue => queue == null);
            });
            return queueGroups;
        }
    }
}
