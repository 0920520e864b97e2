namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums
{
    /// <summary>
    /// The order's state on the kitchen screens. The values are stored and sent as integers, so
    /// they must not change.
    /// </summary>
    public enum KitchenOrderState
    {
        Queued = 0,
        ReadyForCooking = 1,
        Cooking = 2,
        Completed = 3,
        Served = 4
    }
}
