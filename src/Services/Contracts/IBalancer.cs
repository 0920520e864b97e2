using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Pipeline stage that spreads a kitchen order's items over the kitchen queues by their current
    /// load.
    /// </summary>
    public interface IBalancer
    {
        (EventContext, BumpContext, OrderContext, QueueContext) Balance(
            EventContext eventContext,
            BumpContext bumpContext,
            OrderContext orderContext);

        void ClearClosedOrderBalanceData(EventContext eventContext);
    }
}
