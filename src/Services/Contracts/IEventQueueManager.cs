namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Queue of events to process; events of one order are handled one at a time, in arrival
    /// order.
    /// </summary>
    internal interface IEventQueueManager<T>
    {
        void Enqueue(T context);
    }
}
