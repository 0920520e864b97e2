/*
 * Balances a kitchen order by whole groups: items are grouped by queue type, and each group goes
 * to the least loaded queue found in a load snapshot. Later, the update override compares each
 * open group's items with the current order context. It deletes items that were removed or are
 * missing, copies changed statuses, and finishes a group once no open item is left in it. Closing
 * an order finishes every open balanceable group, lowers its queue's load, saves the result and
 * drops the order from the local cache. Both overrides cast the stored result to
 * ByOrderBalanceResult, so they need a result this class produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public class ByOrderBalancer : Balancer
    {
        public ByOrderBalancer(IPluginLogger logger, IConfigurationManager configurationManager, IBalanceResultRepository balanceResultRepository, IPluginContextService pluginContextService) 
            : base(logger, configurationManager, balanceResultRepository, pluginContextService)
        {
        }

        protected override void ClearClosedOrderBalanceDataInternal(Guid kitchenOrderId, Guid correlationId, IBalanceResult previousBalanceResult)
        {
            // The cast throws InvalidCastException if the stored result came from another balancer
            // type.
            var balanceResult = (ByOrderBalanceResult)previousBalanceResult;

            var kitchenOrderItemGroups = balanceResult.KitchenOrderItemGroups;

            LogFormatted("Заказ закрыт, снимаем нагрузку с очередей и убираем из кеша.",
                nameof(ClearClosedOrderBalanceDataInternal), correlationId, kitchenOrderId, LogLevel.Information);

            foreach (var group in kitchenOrderItemGroups)
            {
                // Finished or unbalanceable groups are skipped, so a group's queue load is lowered
                // at most once here.
                if (group.CanBeBalanced && !group.IsFinished)
                {
                    DecrementQueueLoad(group.QueueData.Queue.Code);
                    group.Finish();
                }
            }

            // The finished groups are saved before the cache entry is removed.
            SaveBalanceResultToDatabase(kitchenOrderId, balanceResult);
            RemoveOrderFromLocalCache(kitchenOrderId);

            LogQueuesLoadState();
        }

        protected override IBalanceResult UpdateOrderBalanceState(OrderContext orderContext,
            IBalanceResult previousBalanceResult, Guid correlationId)
        {
            var balanceResult = (ByOrderBalanceResult)previousBalanceResult;

            var kitchenOrderItemGroups = balanceResult.KitchenOrderItemGroups;

            var kitchenOrderId = orderContext.KitchenOrderId;

            // This stays true when there are no groups, or when every group was already finished
            // or cannot be balanced.
            var allGroupFinished = true;

            foreach (var group in kitchenOrderItemGroups)
            {
                if (group.CanBeBalanced && !group.IsFinished)
                {
                    // This starts true, so a group with no open items finishes on this pass.
                    var groupFinished = true;

                    foreach (var groupItem in group.KitchenOrderItemInfos)
                    {
                        // Finished, deleted or unbalanceable items are skipped and never keep the
                        // group open.
                        if (!groupItem.IsFinished && groupItem.CanBeBalanced && !groupItem.IsDeleted)
                        {
                            // An item found among the saved deleted items is marked deleted and
                            // does not block the group from finishing.
                            var deletedItem = orderContext.SavedDeletedItems
                                .FirstOrDefault(deleted => deleted.ItemId == groupItem.Id);

                            if (deletedItem != null)
                            {
                                groupItem.Delete();
                                continue;
                            }

                            // An item that is neither deleted nor present in the order is treated
                            // as gone: the error is logged and the item is deleted locally.
                            var itemInOrderData = orderContext.KitchenItems.FirstOrDefault(item => item.Id == groupItem.Id);

                            if (itemInOrderData == null)
                            {
                                LogFormatted($"В заказе не найдены данные по позиции [{groupItem.Id}], " +
                                             $"удаляем позицию из локальных данных.",
                                    nameof(UpdateOrderBalanceState), correlationId, kitchenOrderId, LogLevel.Error);

                                groupItem.Delete();
                                continue;
                            }

                            // An unchanged status means the item is still in progress, so the
                            // group stays open.
                            if (groupItem.ProcessingStatus == itemInOrderData.ProcessingStatus)
                            {
                                groupFinished = false;
                                continue;
                            }

                            LogFormatted($"У позиции [{groupItem.Id}] обновился статус: [{itemInOrderData.ProcessingStatus}]" +
                                         $"Обновляем локальные данные.",
                                nameof(UpdateOrderBalanceState), correlationId, kitchenOrderId, LogLevel.Information);

                            groupItem.UpdateStatus(itemInOrderData.ProcessingStatus);

                            // After the status update, the item counts toward finishing only if
                            // the new status finishes it.
                            if (!groupItem.IsFinished)
                            {
                                groupFinished = false;
                            }
                        }
                    }

                    if (!groupFinished)
                    {
                        allGroupFinished = false;
                        continue;
                    }

                    LogFormatted($"Все позиции по типу очереди [{group.QueueTypeId}] завершены, " +
                                 $"снимаем нагрузку на очередь [{group.QueueData.Queue}].",
                        nameof(UpdateOrderBalanceState), correlationId, kitchenOrderId, LogLevel.Information);

                    // Only this step finishes a group during an update; it does not call
                    // DecrementQueueLoad.
                    group.Finish();
                }
            }

            // This only logs; the same result object, changed in place, is returned either way.
            if (allGroupFinished)
            {
                LogFormatted("Все группы позиций по заказу завершены.",
                    nameof(UpdateOrderBalanceState), correlationId, kitchenOrderId, LogLevel.Information);
            }

            return balanceResult;
        }

        protected override IBalanceResult BalanceItemsByCurrentQueueLoad(IEnumerable<KitchenOrderItemPreliminaryBalanceInfo> itemBalanceInfos,
            BalanceDataSnapshot balanceDataSnapshot)
        {
            // Each item becomes one tuple per available queue type, and the tuples are grouped by
            // type id ignoring case. For example, item A with types "hot" and "cold" plus item B
            // with "HOT" gives a "hot" group {A, B} and a "cold" group {A}, so one item can sit in
            // several groups.
            var kitchenOrderItemGroupsByOrderBalanceInfo = itemBalanceInfos
                .SelectMany(item => item.AvailableQueuesByType.Select(aqbt =>
                    (aqbt.QueueTypeId, aqbt.CommonQueueTypeCode, aqbt.Queues ,item.Id)))
                .GroupBy(x => x.QueueTypeId, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var queueTypeId = g.Key;

                    // The type code is taken from the first tuple; other tuples in the same group
                    // are not compared.
                    var queueTypeCode = g.First().CommonQueueTypeCode;

                    // The queues of every item in the group are concatenated into one candidate
                    // list.
                    var queues = g.SelectMany(x => x.Queues);

                    var groupBalanceData = new AvailableQueuesByType(queueTypeId, queues, queueTypeCode);

                    var balancedQueue = GetMinimumLoadedQueue(groupBalanceData, balanceDataSnapshot);

                    var kitchenOrderItems = g.Select(x =>
                    {
                        // This lookup always succeeds because x.Id came from itemBalanceInfos; if
                        // ids repeat, the first match wins.
                        var itemPreliminaryBalanceInfo = itemBalanceInfos.First(i => i.Id == x.Id);

                        return new KitchenOrderItemInfo
                        {
                            Id = x.Id,
                            CookingPlace = itemPreliminaryBalanceInfo.CookingPlace,
                            Name = itemPreliminaryBalanceInfo.Name,
                            ProcessingStatus = itemPreliminaryBalanceInfo.ProcessingStatus,
                            CanBeBalanced = true
                        };
                    }).ToList();

                    // Every LINQ group has at least one element, so the last argument is true for
                    // each group built here.
                    return new KitchenOrderItemGroupsByOrderBalanceInfo(queueTypeId, queueTypeCode, kitchenOrderItems, balancedQueue, kitchenOrderItems.Count > 0);
                }).ToList();

            return new ByOrderBalanceResult(kitchenOrderItemGroupsByOrderBalanceInfo);
        }
    }
}
