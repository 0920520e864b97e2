using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Represents an event queue manager for order events.
    /// </summary>
    internal sealed class OrderEventManager : IOrderEventManager
    {
        private readonly IPluginLogger _logger;
        private readonly IPluginContextService _pluginContextService;
        private readonly IEventQueueManager<(EventContext EventContext, BumpContext BumpContext)> _eventQueueManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderEventManager"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="pluginContextService">The plugin context service.</param>
        /// <param name="eventQueueManager">The event queue manager.</param>
        public OrderEventManager(IPluginLogger logger, IPluginContextService pluginContextService,
            IEventQueueManager<(EventContext, BumpContext)> eventQueueManager)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
            CheckThat.IsNotNull(eventQueueManager, nameof(eventQueueManager));

            _logger = logger;
            _pluginContextService = pluginContextService;
            _eventQueueManager = eventQueueManager;
        }

        /// <summary>
        /// Enqueues the entity changed event arguments for a kitchen order.
        /// </summary>
        /// <param name="ctx">The entity changed event arguments.</param>
        public void Enqueue(EntityChangedEventArgs<IKitchenOrder> ctx)
        {
            // Kitchen order events carry no IOrder. The order is left null and only the kitchen
            // event type is set.
            Enqueue(ctx.Entity, kitchenOrderEventType: ctx.EventType);
        }

        /// <summary>
        /// Enqueues the entity changed event arguments for an order.
        /// </summary>
        /// <param name="ctx">The entity changed event arguments.</param>
        public void Enqueue(EntityChangedEventArgs<IOrder> ctx)
        {
            // Order events are dropped with a warning when no kitchen order can be found for them.
            var kitchenOrder = _pluginContextService.TryGetKitchenOrderByOrder(ctx.Entity);
            if (kitchenOrder == null)
            {
                _logger.Warning($"Cannot retrieve kitchen order for order [{ctx.Entity.Id}].");
                return;
            }

            Enqueue(kitchenOrder, ctx.Entity, orderEventType: ctx.EventType);
        }

        private void Enqueue(IKitchenOrder kitchenOrder, IOrder order = null,
            EntityEventType? kitchenOrderEventType = default, EntityEventType? orderEventType = default)
        {
            // Each queued event gets a new correlation id, which later appears in the log
            // prefixes. The bump context is left at its default.
            var eventContext = new EventContext(Guid.NewGuid(), kitchenOrder, order,
                kitchenOrderEventType, orderEventType, false);
            _eventQueueManager.Enqueue((eventContext, default));
        }
    }
}
