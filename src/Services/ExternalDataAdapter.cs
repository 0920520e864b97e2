/*
 * Turns one kitchen-order event into an external JSON payload, sends it as a notification and
 * saves it with a snapshot of the order's state history. SaveExternalData drives the flow. It
 * flattens the queues, builds the order payload and, unless the bump asks for a clear, adds
 * routing actions per terminal and per item. It then builds the state snapshot from the history
 * repository and hands both JSON strings to the external data manager. Only the final save is
 * guarded: a failure there is logged, while earlier failures propagate. The five contexts come
 * back as received, so the call can sit in a chain of steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <inheritdoc />
    internal sealed class ExternalDataAdapter : IExternalDataAdapter
    {
        private readonly IPluginLogger _logger;

        private readonly IExternalDataManager _externalDataManager;

        private readonly IHistoryRepository _historyRepository;

        /// <inheritdoc />
        public ExternalDataAdapter(IPluginLogger logger, IExternalDataManager externalDataManager, IHistoryRepository historyRepository)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(externalDataManager, nameof(externalDataManager));
            CheckThat.IsNotNull(historyRepository, nameof(historyRepository));
            _logger = logger;
            _externalDataManager = externalDataManager;
            _historyRepository = historyRepository;
        }

        /// <inheritdoc />
        public (EventContext eventContext, BumpContext bumpContext, OrderContext orderContext, QueueContext queueContext, TerminalRoutingContext routingContext)
            SaveExternalData(
                EventContext eventContext,
                BumpContext bumpContext,
                OrderContext orderContext,
                QueueContext queueContext,
                TerminalRoutingContext routingContext)
        {
            // The prefix is built once and passed down, so every log line for this event carries
            // the same correlation id and order id.
            var logPrefix = GetLogPrefix(eventContext);
            var queues = ConvertQueues(queueContext);
            var kitchenOrderData = CreateKitchenOrderData(orderContext, bumpContext, queues);
            // When a clear is requested, Actions and Items stay empty, so the payload holds only
            // order-level fields, deleted items and queues.
            if (!kitchenOrderData.Clear)
            {
                UpdateKitchenOrderData(kitchenOrderData, orderContext, routingContext, logPrefix);
            }

            // The same serialized string is both sent and stored, so the notification and the
            // saved data always match.
            var externalData = JsonConvert.SerializeObject(kitchenOrderData);
            // The send sits outside the try block, so a send failure escapes to the caller and the
            // save below never runs.
            _externalDataManager.SendKitchenOrderNotification(externalData);
            _logger.Information(
                $"{logPrefix} Send external notification for kitchen order [{orderContext.KitchenOrderId}]{Environment.NewLine}{externalData}");

            // History is read after the notification has gone out, and outside the try block, so a
            // repository or lookup failure here propagates even though the notification was
            // already sent.
            var kitchenOrderState = CreateKitchenOrderStateData(orderContext);
            var stateData = JsonConvert.SerializeObject(kitchenOrderState);
            try
            {
                _externalDataManager.SaveKitchenOrderDataAndState(eventContext.KitchenOrder, externalData, stateData);
                _logger.Information($"{logPrefix} Updated external data for kitchen order [{orderContext.KitchenOrderId}]");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"{logPrefix} Got error updating order's external data.");
            }

            return (eventContext, bumpContext, orderContext, queueContext, routingContext);
        }

        private void UpdateKitchenOrderData(KitchenOrderData kitchenOrderData, OrderContext orderContext, TerminalRoutingContext routingContext, string logPrefix)
        {
            // Each terminal adds exactly one order-level action, even when it routes no items, so
            // Actions has one entry per terminal.
            foreach (var terminalRouting in routingContext.TerminalsRouting)
            {
                kitchenOrderData.Actions.Add(GetOrderAction(terminalRouting));

                foreach (var orderItemRouting in terminalRouting.OrderItemsRouting)
                {
                    AddOrUpdateKitchenOrderItemData(kitchenOrderData, terminalRouting, orderItemRouting, orderContext, logPrefix);
                }
            }
        }

        private void AddOrUpdateKitchenOrderItemData(KitchenOrderData kitchenOrderData, TerminalRoutingInfo terminalRouting, OrderItemRoutingInfo orderItemRouting, OrderContext orderContext, string logPrefix)
        {
            // Items are matched against KitchenItems. A routing entry with no matching item is
            // logged and skipped, and the remaining entries are still processed.
            var itemInfo = orderContext.KitchenItems.FirstOrDefault(item => item.Id == orderItemRouting.ItemId);
            if (itemInfo == null)
            {
                _logger.Error(
                    $"{logPrefix} Cannot find kitchen item [{orderItemRouting.ItemId}] in " +
                    $"order context, but this item is presented in routing context.");
                return;
            }

            // Items are merged by Id. An item routed to two terminals appears once with two
            // actions, one per terminal, in routing order.
            var kitchenOrderItemData = kitchenOrderData.Items.FirstOrDefault(i => i.Id == itemInfo.Id);
            if (kitchenOrderItemData == null)
            {
                // Deleted and ParentItemId are fixed from the item info the first time the item is
                // met; later routings only append actions.
                kitchenOrderItemData = new KitchenOrderItemData
                {
                    Id = itemInfo.Id,
                    Deleted = itemInfo.Deleted,
                    ParentItemId = itemInfo.ParentId,
                    Actions = new List<KVSAction>()
                };
                kitchenOrderData.Items.Add(kitchenOrderItemData);
            }

            kitchenOrderItemData.Actions.Add(GetItemAction(terminalRouting, orderItemRouting));
        }

        private static KitchenOrderQueueData[] ConvertQueues(QueueContext queueContext)
        {
            // One entry is produced per queue-type pairing, keeping the context's order;
            // CreateKitchenOrderData treats the first as the primary queue.
            return queueContext
                .QueuesByQueueTypes
                .Select(qbqt => new KitchenOrderQueueData
                {
                    GroupCode = qbqt.QueueData.QueueGroupCode,
                    QueueCode = qbqt.QueueData.Queue.Code,
                    CommonQueueTypeCode = qbqt.CommonQueueTypeCode,
                    PersonalQueueTypeCode = qbqt.PersonalQueueTypeCode
                })
                .ToArray();
        }

        private static KVSAction GetOrderAction(TerminalRoutingInfo terminalRouting)
        {
            // A terminal with no next order status can only watch. With a status, it serves and
            // bumps to that status's integer code; for example, a null status gives Watch with a
            // null code.
            int? bumpToStatusCode = null;
            if (terminalRouting.NextOrderStatus.HasValue)
            {
                bumpToStatusCode = (int)terminalRouting.NextOrderStatus.Value;
            }
                
            return new KVSAction
            {
                Resolution = new PredicateResolution()
                {
                    ViewMode = terminalRouting.ViewMode,
                    BumpToStatusCode = bumpToStatusCode,
                    Action = bumpToStatusCode == null ? Models.Enums.KVSAccessLevel.Watch : Models.Enums.KVSAccessLevel.Serve
                },
                TerminalCode = terminalRouting.TerminalCode
            };
        }

        /// <summary>
        /// Same rule as GetOrderAction, but keyed on the item's next status, while view mode and
        /// terminal code still come from the terminal.
        /// </summary>
        private static KVSAction GetItemAction(TerminalRoutingInfo terminalRouting, OrderItemRoutingInfo orderItemRouting)
        {
            int? bumpToStatusCode = null;
            if (orderItemRouting.NextItemStatus.HasValue)
            {
                bumpToStatusCode = (int)orderItemRouting.NextItemStatus.Value;
            }
                
            return new KVSAction
            {
                Resolution = new PredicateResolution()
                {
                    ViewMode = terminalRouting.ViewMode,
                    BumpToStatusCode = bumpToStatusCode,
                    Action = bumpToStatusCode == null ? Models.Enums.KVSAccessLevel.Watch : Models.Enums.KVSAccessLevel.Serve
                },
                TerminalCode = terminalRouting.TerminalCode
            };
        }

        private static KitchenOrderData CreateKitchenOrderData(OrderContext orderContext, BumpContext bumpContext, KitchenOrderQueueData[] queues)
        {
            // Deleted and Paid come from the single order status: Deleted sets only Deleted,
            // Closed sets only Paid, and any other status leaves both false. A null bumpContext
            // counts as no clear, and Queue is null when there are no queues.
            return new KitchenOrderData
            {
                KitchenOrderId = orderContext.KitchenOrderId,
                Deleted = orderContext.OrderStatus == OrderStatus.Deleted,
                Paid = orderContext.OrderStatus == OrderStatus.Closed,
                OrderState = orderContext.OrderStatus,
                State = orderContext.State,
                Clear = bumpContext?.NeedToClear == true,
                Actions = new List<KVSAction>(),
                Items = new List<KitchenOrderItemData>(),
                DeletedItems = orderContext.SavedDeletedItems.Select(item => new DeletedItemState
                {
                    Id = item.ItemId,
                    State = (int)item.ProcessingStatus
                }).ToList(),
                Queue = queues.FirstOrDefault(),
                Queues = queues
            };
        }

        private KitchenOrderStateData CreateKitchenOrderStateData(OrderContext orderContext)
        {
            var orderHistory = _historyRepository.GetOrderHistory(orderContext.KitchenOrderId);
            var orderItemsHistory = _historyRepository.GetOrderItemsHistory(orderContext.KitchenOrderId);
            // Grouping keeps each item's entries in repository order and yields one item state per
            // item that has history; items without history are absent.
            var itemHistoryDict = orderItemsHistory.GroupBy(i => i.ItemId)
                .ToDictionary(g => g.Key, g => g.ToArray());
            
            return new KitchenOrderStateData
            {
                StateHistory = orderHistory.Select(ConvertToStateHistory).ToList(),
                ItemStates = itemHistoryDict.Select(itemHistory => ConvertToKitchenItemState(itemHistory, orderContext)).ToList()
            };
        }

        private static KitchenItemState ConvertToKitchenItemState(KeyValuePair<Guid, OrderItemHistory[]> itemHistory, OrderContext orderContext)
        {
            // This looks in OrderItems rather than KitchenItems. First throws if an item with
            // history has no match there, and that exception leaves SaveExternalData uncaught.
            var kitchenItem = orderContext.OrderItems.First(i => i.Id == itemHistory.Key);
            return new KitchenItemState
            {
                Id = itemHistory.Key,
                ProductId = kitchenItem.ProductId,
                ProductQuantity = kitchenItem.ProductQuantity,
                Name = kitchenItem.Name,
                StateHistory = itemHistory.Value.Select(ConvertToStateHistory).ToList()
            };
        }

        /// <summary>
        /// Order history and item history expose their status under different names (State and
        /// Status), hence two overloads that both cast to int.
        /// </summary>
        private static StateHistory ConvertToStateHistory(OrderHistory step)
        {
            return new StateHistory
            {
                State = (int) step.State,
                DateChanged = step.Date,
                TerminalCode = step.TerminalCode
            };
        }

        private static StateHistory ConvertToStateHistory(OrderItemHistory step)
        {
            return new StateHistory
            {
                State = (int) step.Status,
                DateChanged = step.Date,
                TerminalCode = step.TerminalCode
            };
        }

        private static string GetLogPrefix(EventContext eventContext)
        {
            // The prefix format is [correlationId][ExternalDataAdapter][kitchenOrderId], so log
            // lines can be filtered per event and per order.
            return $"[{eventContext.CorrelationId}][{nameof(ExternalDataAdapter)}][{eventContext.KitchenOrder.Id}]";
        }
    }
}
