using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult
{
    /// <summary>
    /// Load that one balance result puts on the queues, keyed by queue code.
    /// </summary>
    public interface IQueueLoadResult
    {
        Dictionary<int, int> QueueLoadByCode { get; }
    }
}
