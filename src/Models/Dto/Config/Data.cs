/*
 * Groups the queue types, queue groups and terminals of a configuration into one object; each list
 * is null unless set.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    public sealed class Data
    {
        public List<QueueType> QueueTypes { get; set; }
        public List<QueueGroup> QueueGroups { get; set; }
        public List<Terminal> Terminals { get; set; }
    }
}
