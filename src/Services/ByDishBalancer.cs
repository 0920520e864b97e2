/*
 * Balances kitchen order items dish by dish. For each item that can be balanced, it picks the
 * least loaded queue of every available queue type from a load snapshot. On later order updates it
 * marks deleted items and status changes directly on the stored result. On order close it lowers
 * the load on the chosen queues of items still in progress and drops the order from the local
 * cache. The update and close methods cast the previous result to ByDishBalanceResult. So they
 * need a result built by BalanceItemsByCurrentQueueLoad, or the cast throws.
 */
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public class ByDishBalancer : Balancer
    {
        /// <summary>
        /// Shared by every item that cannot be balanced, so such items allocate no list of their
        /// own; adding to it would change all of them at once.
        /// </summary>
        protected static readonly List<QueueByQueueType> s_EmptyQueuesByType
            = new List<QueueByQueueType>();

        public ByDishBalancer(IPluginLogger logger,
            IConfigurationManager configurationManager,
            IBalanceResultRepository balanceResultRepository,
            IPluginContextService pluginContextService) : base(logger, configurationManager, balanceResultRepository, pluginContextService)
        {
        }

        /// <summary>
        /// Changes the stored items in place and returns the same result instance it received.
        /// </summary>
        protected override IBalanceResult UpdateOrderBalanceState(OrderContext orderContext,
            IBalanceResult previousBalanceResult,
            Guid correlationId)
        {
            var kitchenOrderId = orderContext.KitchenOrderId;

            var previouslyBalancedOrderItems
                = ((ByDishBalanceResult)previousBalanceResult).KitchenOrderItems;

            // обрабатываем удаленные из заказа позиции
            foreach (var deletedKitchenOrderItem in orderContext.SavedDeletedItems)
            {
                // Deleted items are matched by ItemId against the stored Id; an item with no
                // stored record is logged as an error and skipped.
                var itemBalanceInfo = previouslyBalancedOrderItems
                    .FirstOrDefault(data => data.Id == deletedKitchenOrderItem.ItemId);
                if (itemBalanceInfo == null)
                {
                    LogFormatted($"Не найдены предыдущие данные, по удаленной из заказа позиции [{deletedKitchenOrderItem.ItemId}].",
                        nameof(UpdateOrderBalanceState),
                        correlationId,
                        kitchenOrderId,
                        LogLevel.Error);

                    continue;
                }

                // Items already deleted or finished, or never balanced, are left untouched, so
                // Delete is called only on items that are still live.
                if (itemBalanceInfo.IsDeleted || itemBalanceInfo.IsFinished || !itemBalanceInfo.CanBeBalanced)
                    continue;

                LogFormatted($"Позиция [{deletedKitchenOrderItem.ItemId}] удалена. Удаляем локальные данные.",
                    nameof(UpdateOrderBalanceState),
                    correlationId,
                    kitchenOrderId,
                    LogLevel.Information);

                itemBalanceInfo.Delete();
            }

            // обрабатываем позиции заказа
            foreach (var kitchenOrderItem in orderContext.KitchenItems.Where(i => i.IsVisible))
            {
                var prevBalancedItem = previouslyBalancedOrderItems
                    .FirstOrDefault(data => data.Id == kitchenOrderItem.Id);
                if (prevBalancedItem == null)
                {
                    LogFormatted($"Не найдены предыдущие данные, по позиции заказа [{kitchenOrderItem.Id}].",
                        nameof(UpdateOrderBalanceState),
                        correlationId,
                        kitchenOrderId,
                        LogLevel.Error);

                    continue;
                }

                // An unchanged status is skipped, so UpdateStatus and its log entry run only when
                // the kitchen reports a new status.
                if (prevBalancedItem.IsDeleted
                    || prevBalancedItem.IsFinished
                    || !prevBalancedItem.CanBeBalanced
                    || prevBalancedItem.ProcessingStatus == kitchenOrderItem.ProcessingStatus)
                    continue;

                LogFormatted($"У позиции [{kitchenOrderItem.Id}] обновился статус: [{kitchenOrderItem.ProcessingStatus}]"
                    + "Обновляем локальные данные.",
                    nameof(UpdateOrderBalanceState),
                    correlationId,
                    kitchenOrderId,
                    LogLevel.Information);

                prevBalancedItem.UpdateStatus(kitchenOrderItem.ProcessingStatus);
            }

            // Logs completion only when no stored item is both balanceable and unfinished, and
            // none is deleted. For example, one finished item plus one deleted item makes Any
            // true, so nothing is logged.
            if (!previouslyBalancedOrderItems.Any(item => (item.CanBeBalanced && !item.IsFinished) || item.IsDeleted))
                LogFormatted("Все позиции по заказу завершены.",
                    nameof(UpdateOrderBalanceState),
                    correlationId,
                    kitchenOrderId,
                    LogLevel.Information);
            
            return previousBalanceResult;
        }
        /// <summary>
        /// Builds a new result from the snapshot instead of changing any earlier one.
        /// </summary>
        protected override IBalanceResult BalanceItemsByCurrentQueueLoad(
            IEnumerable<KitchenOrderItemPreliminaryBalanceInfo> itemBalanceInfos,
            BalanceDataSnapshot balanceDataSnapshot)
        {
            var balanceResult =
                new List<KitchenOrderItemByDishBalanceInfo>();

            foreach (var itemBalanceInfo in itemBalanceInfos)
            {
                // A fresh list is created only for balanceable items, because only they get
                // entries added below.
                var queueByQueueTypes = itemBalanceInfo.CanBeBalanced
                    ? new List<QueueByQueueType>()
                    : s_EmptyQueuesByType;

                if (itemBalanceInfo.CanBeBalanced)
                    foreach (var availableQueuesByType in itemBalanceInfo.AvailableQueuesByType)
                    {
                        // One queue is chosen per queue type, so an item offered two queue types
                        // ends up with two entries.
                        var queueWithMinimumLoad = GetMinimumLoadedQueue(availableQueuesByType, balanceDataSnapshot);

                        queueByQueueTypes.Add(new QueueByQueueType(
                            availableQueuesByType.QueueTypeId,
                            queueWithMinimumLoad,
                            availableQueuesByType.CommonQueueTypeCode,
                            availableQueuesByType.Queues.First().Queue.QueueTypeCode));
                    }

                balanceResult.Add(new KitchenOrderItemByDishBalanceInfo
                {
                    Id = itemBalanceInfo.Id,
                    Name = itemBalanceInfo.Name,
                    CookingPlace = itemBalanceInfo.CookingPlace,
                    ProcessingStatus = itemBalanceInfo.ProcessingStatus,
                    QueueByQueueTypes = queueByQueueTypes,
                    CanBeBalanced = itemBalanceInfo.CanBeBalanced
                });
            }

            return new ByDishBalanceResult(balanceResult);
        }
        /// <summary>
        /// The previous result must come from this balancer, because it is cast to
        /// ByDishBalanceResult.
        /// </summary>
        protected override void ClearClosedOrderBalanceDataInternal(Guid kitchenOrderId,
            Guid correlationId,
            IBalanceResult previousBalanceResult)
        {
            var previouslyBalancedOrderItems
                = ((ByDishBalanceResult)previousBalanceResult).KitchenOrderItems;

            LogFormatted("Заказ закрыт, снимаем нагрузку с очередей и убираем из кеша.",
                nameof(ClearClosedOrderBalanceDataInternal),
                correlationId,
                kitchenOrderId,
                LogLevel.Information);

            foreach (var kitchenOrderItem in previouslyBalancedOrderItems)
            {
                // Load is decremented only for items that are balanceable, not finished and not
                // deleted, matching the items that updates still treat as live.
                if (!kitchenOrderItem.IsFinished
                    && !kitchenOrderItem.IsDeleted
                    && kitchenOrderItem.CanBeBalanced)
                    DecrementQueueLoadForEachQueue(kitchenOrderItem.QueueByQueueTypes);
            }

            // Runs after the decrements, so the order leaves the cache only once its queue load
            // has been released.
            RemoveOrderFromLocalCache(kitchenOrderId);
        }
    }
}
