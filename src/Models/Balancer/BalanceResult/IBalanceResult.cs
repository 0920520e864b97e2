using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult
{
    /// <summary>
    /// Balancer output for one kitchen order; it is stored as JSON with its type name, so the
    /// concrete result is read back as the same type.
    /// </summary>
    public interface IBalanceResult
    {
        IReadOnlyCollection<QueueByQueueType> GetSelectedQueuesByQueueType();

        IReadOnlyCollection<KitchenOrderItem> GetNewItems(OrderContext orderContext);

        IBalanceResult Merge(IBalanceResult another);

        IQueueLoadResult GetQueueLoadResult();
    }
}
