/*
 * Periodically finds kitchen orders that have stayed finished or on screen past a timeout and asks
 * the bump service to clear them. ExecuteAsync waits ClearingIntervalSec, then runs one
 * ProcessKitchenOrders pass, and repeats until cancelled. Each pass sends every active order
 * through a chain of skips: a recent status update in history, no routing record, no item
 * timestamps and no shown date, too little time since the latest item timestamp or the shown date,
 * or data already marked Clear or Served. Orders that pass every check get a BumpRequest with
 * NeedToClear set. Their ids are collected only for a summary log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.BackgroundServices;

internal sealed class AutoBumpService : BackgroundServiceBase
{
    private readonly IPluginLogger _logger;
    private readonly IPluginContextService _pluginContextService;
    private readonly IExternalDataManager _externalDataManager;
    private readonly IRoutingRepository _routingRepository;
    private readonly IBumpService _bumpService;
    private readonly TimeProvider _timeProvider;
    private readonly PluginSettings _pluginSettings;
    private readonly IHistoryManager _historyManager;


    public AutoBumpService(
        IPluginLogger logger,
        IPluginContextService pluginContextService,
        IExternalDataManager externalDataManager,
        IRoutingRepository routingRepository,
        IBumpService bumpService,
        TimeProvider timeProvider,
        PluginSettings pluginSettings,
        IHistoryManager historyManager)
    {
        // Every dependency is checked before any field is set, so a missing one fails construction
        // instead of a later pass.
        CheckThat.IsNotNull(logger, nameof(logger));
        CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
        CheckThat.IsNotNull(externalDataManager, nameof(externalDataManager));
        CheckThat.IsNotNull(routingRepository, nameof(routingRepository));
        CheckThat.IsNotNull(bumpService, nameof(bumpService));
        CheckThat.IsNotNull(timeProvider, nameof(timeProvider));
        CheckThat.IsNotNull(pluginSettings, nameof(pluginSettings));
        CheckThat.IsNotNull(historyManager, nameof(historyManager));

        _logger = logger;
        _pluginContextService = pluginContextService;
        _externalDataManager = externalDataManager;
        _routingRepository = routingRepository;
        _bumpService = bumpService;
        _timeProvider = timeProvider;
        _pluginSettings = pluginSettings;
        _historyManager = historyManager;
    }


    /// <summary>
    /// The wait comes before the first pass, so the first autobump runs one full interval after
    /// start. Both catch blocks end the loop and return normally, so the returned task completes
    /// rather than faults.
    /// </summary>
    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Read on every pass, so a change through UpdateClearingInterval takes effect at
                // the next wait.
                TimeSpan delayInterval = TimeSpan.FromSeconds(_pluginSettings.ClearingIntervalSec);
                await Task.Delay(delayInterval, cancellationToken);
                // Catches a cancellation that arrives just as the delay completes, so no pass
                // starts after a stop was requested.
                cancellationToken.ThrowIfCancellationRequested();

                ProcessKitchenOrders();
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Error("AutoBumpService was requested to stop.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "AutoBumpService was aborted with error.");
        }
    }


    private void ProcessKitchenOrders()
    {
        try
        {
            // One instant for the whole pass, so every order is measured against the same now.
            DateTime now = _timeProvider.GetLocalNow().DateTime;
            IReadOnlyCollection<IKitchenOrder> activeKitchenOrders = _pluginContextService.GetKitchenOrders(false);

            // Сет идентификаторов бамп заказов
            HashSet<Guid> orderIdSet = new HashSet<Guid>(activeKitchenOrders.Count);
            foreach (IKitchenOrder kitchenOrder in activeKitchenOrders)
            {
                // Если данный заказ среди готовых - пропускаем
                DateTime? orderStatusUpdateTime = _historyManager.GetOrderLastStatusUpdateDate(kitchenOrder.Id);
                if (orderStatusUpdateTime != null)
                {
                    // An update inside ClearTimeoutSec skips the order; an older one does not bump
                    // it by itself, it only lets the later checks run. Example: timeout 60, update
                    // 30 s ago gives 30 < 60 and a skip; 90 s ago falls through.
                    if ((now - orderStatusUpdateTime.Value).TotalSeconds < _pluginSettings.ClearTimeoutSec)
                    {
                        continue;
                    }
                }

                // Если этот заказ мы не маршрутизировали - пропускаем его, пусть maxPower/front обработает его на основании cooking time.
                if (!_routingRepository.HasAny(kitchenOrder.Id))
                {
                    continue;
                }

                // Если есть приготовленные блюда - будет установлено дат время последнего.
                DateTime? lastStatusChangeDate = GetLastStatusChangeDate(kitchenOrder);

                // Если нет приготовленных блюд - получим, когда заказ был показан.
                if (lastStatusChangeDate == null)
                {
                    // Fallback when no item has a timestamp, so the timer starts from when the
                    // order was shown.
                    DateTime? dateShown = _externalDataManager.GetDateShown(kitchenOrder, false);
                    if (dateShown == null)
                    {
                        // Если заказ не был показан - таймер не запускаем.
                        continue;
                    }

                    // Both sources end in one variable, so the single timeout check below serves
                    // either case.
                    lastStatusChangeDate = dateShown;
                }

                // Example: latest timestamp 10:00:00, timeout 60, now 10:00:45 gives 45 < 60 and a
                // skip; at 10:01:05 it gives 65 and the order goes on.
                if ((now - lastStatusChangeDate.Value).TotalSeconds < _pluginSettings.ClearTimeoutSec)
                {
                    // Если с момента завершения приготовления или показа заказа
                    // скрин прошёл меньше времени, чем заданный таймаут - заказ не бампим.
                    continue;
                }

                // Если заказ уже бампнут - пропускаем его
                KitchenOrderData kitchenOrderData = _externalDataManager.GetKitchenOrderData<KitchenOrderData>(
                    kitchenOrder.Id,
                    ExternalDataType.Data,
                    nameof(ProcessKitchenOrders));
                // An order still past the timeout passes the timestamp checks again on the next
                // pass, so this data check is what keeps it from being sent repeatedly.
                if (kitchenOrderData.Clear == true ||
                    kitchenOrderData.State == KitchenOrderState.Served)
                {
                    continue;
                }

                // Если заказ не был бамп - бампим его
                _bumpService.ProcessRequest(new BumpRequest
                {
                    OrderId = kitchenOrder.Id,
                    NeedToClear = true
                });
                // A set, so an id that appears twice in the collection is counted once in the log.
                orderIdSet.Add(kitchenOrder.Id);
            }

            // Passes that bump nothing write no log line.
            if (orderIdSet.Count != 0)
            {
                _logger.Information(
                    "End order's autobump processing. " +
                    $"Kitchen orders count [{activeKitchenOrders.Count}], " +
                    $"orders to autobump count [{orderIdSet.Count}]. " +
                    $"Order ids: [{String.Join(", ", orderIdSet)}].");
            }
        }
        catch (Exception exception)
        {
            // One exception ends the whole pass, so orders after the failing one wait until the
            // next interval.
            _logger.Error(exception, "Error processing autobump.");
        }
    }


    /// <summary>
    /// Takes the latest of six stage timestamps across all items, including begin times, so an item
    /// that has just started a stage restarts the timer. Max skips null entries and returns null
    /// when every entry is null or there are no items, which sends the caller to the shown-date
    /// fallback. Example: item A served at 10:05 and item B with Processing1BeginTime at 10:07 give
    /// 10:07.
    /// </summary>
    private static DateTime? GetLastStatusChangeDate(IKitchenOrder kitchenOrder)
    {
        return kitchenOrder.Items
            .SelectMany(item => new[]
            {
                item.ServeTime,
                item.ProcessingCompleteTime,
                item.Processing4BeginTime,
                item.Processing3BeginTime,
                item.Processing2BeginTime,
                item.Processing1BeginTime
            })
            .Max();
    }
}
