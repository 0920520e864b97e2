/*
 * Turns bump requests for kitchen orders into queued pairs of an EventContext and a BumpContext.
 * External JSON requests are parsed, passed to ProcessRequest, and the resulting Response is
 * serialized back. The three menu actions build BumpRequest objects themselves, call
 * ProcessRequest directly and ignore its result. ProcessRequest finds the order and, when the
 * configured terminal whose code matches the request has BumpAllMultiOrders set, bumps the whole
 * group: the parent, then every order whose GroupKitchenOrderId points to it. Otherwise only that
 * one order is enqueued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services;

internal sealed class BumpService: IBumpService
{
    private readonly IPluginLogger _logger;
    private readonly IPluginContextService _pluginContextService;
    private readonly IEventQueueManager<(EventContext Event, BumpContext Bump)> _eventQueueManager;
    private readonly ITerminalRouter _terminalRouter;
    private readonly IExternalDataManager _externalDataManager;
    private readonly IConfigurationManager _configurationManager;

    public BumpService(IPluginLogger logger, IPluginContextService pluginContextService, IEventQueueManager<(EventContext Event, BumpContext Bump)> eventQueueManager, ITerminalRouter terminalRouter, IExternalDataManager externalDataManager, IConfigurationManager configurationManager)
    {
        // Every dependency is checked for null before any field is set.
        CheckThat.IsNotNull(logger, nameof(logger));
        CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
        CheckThat.IsNotNull(eventQueueManager, nameof(eventQueueManager));
        CheckThat.IsNotNull(terminalRouter, nameof(terminalRouter));
        CheckThat.IsNotNull(externalDataManager, nameof(externalDataManager));
        CheckThat.IsNotNull(configurationManager, nameof(configurationManager));

        _logger = logger;
        _pluginContextService = pluginContextService;
        _eventQueueManager = eventQueueManager;
        _terminalRouter = terminalRouter;
        _externalDataManager = externalDataManager;
        _configurationManager = configurationManager;
    }

    /// <summary>
    /// The tuple's plugin and terminal values are only logged. An empty string is returned both for
    /// an unparsable body and for a failed serialization, so no Response JSON reaches the caller in
    /// those cases.
    /// </summary>
    public string ProcessExternalRequest((string Request, string PluginCode, int PluginModuleId, Guid TerminalId) context)
    {
        _logger.Information("External bump request was recieved: plugin [" +
            $"{context.PluginCode}], plugin module id [" +
            $"{context.PluginModuleId}], terminal id [" +
            $"{context.TerminalId}].");

        var request = ParseRequest(context.Request);

        // ParseRequest yields null after a parse exception, and also when the JSON itself
        // deserializes to null.
        if (request is null)
        {
            return string.Empty;
        }

        var response = ProcessRequest(request);

        try
        {
            return JsonConvert.SerializeObject(response);
        }
        catch
        {
            _logger.Error($"Error serializing bump response for {context.Request}.");

            return string.Empty;
        }
    }

    public Response ProcessRequest(BumpRequest request)
    {
        _logger.Information($"Creating bump request for order [{request.OrderId}].");

        var kitchenOrder = _pluginContextService.TryGetKitchenOrderById(request.OrderId);

        if (kitchenOrder is null)
        {
            _logger.Error($"Cannot find kitchen order [{request.OrderId}].");

            return Response.Fail($"Заказ {request.OrderId} не был найден");
        }

        // Terminals may be null, or no terminal may match the code. In both cases targetTerminal
        // is null and the property pattern fails, so the single-order path runs. Menu requests
        // that leave TerminalCode unset match only a terminal whose Code equals it.
        var targetTerminal = _configurationManager.GetConfiguration().Terminals?
            .FirstOrDefault(t => t.Code == request.TerminalCode);
        if (targetTerminal is {BumpAllMultiOrders: true})
        {
            return ProcessMultiOrderBump(request, kitchenOrder);
        }

        // This path enqueues without asking the terminal router whether the order can be bumped.
        EnqueueKitchenOrder(request, kitchenOrder);

        return Response.Success();
    }

    private Response ProcessMultiOrderBump(BumpRequest request, IKitchenOrder kitchenOrder)
    {
        // This resolves the group parent. For child B with GroupKitchenOrderId A, the parent A is
        // fetched. For order A with no group id, baseOrderId is A and the order itself is reused
        // without a second lookup.
        var baseOrderId = kitchenOrder.GroupKitchenOrderId ?? kitchenOrder.Id;
        var baseOrder = baseOrderId == kitchenOrder.Id
            ? kitchenOrder
            : _pluginContextService.GetKitchenOrderById(baseOrderId);
        if (baseOrder is null)
        {
            _logger.Error($"Cannot find kitchen order [{baseOrderId}].");

            return Response.Fail($"Групповой заказ {baseOrderId} не был найден");
        }

        // The parent and then each child are checked before anything is enqueued. The first
        // refusal returns Fail, so a group is either enqueued in full or not at all.
        if (!_terminalRouter.CouldBeBumped(baseOrderId, request.TerminalCode, request.NeedToClear))
        {
            _logger.Warning($"Order [{baseOrderId}] could not be bumped.");

            return Response.Fail($"Родительский заказ группы {baseOrderId} нельзя сбампить");
        }

        // ToArray in GetChildOrders fixes the set of children, so the check loop and the enqueue
        // loop see the same orders.
        var childOrders = GetChildOrders(baseOrderId);
        var childOrdersCount = childOrders.Count;
        if (childOrdersCount != 0)
        {
            _logger.Information($"Multiorder child orders count: {childOrdersCount}");
        }

        foreach (var childOrder in childOrders)
        {
            if (!_terminalRouter.CouldBeBumped(childOrder.Id, request.TerminalCode, request.NeedToClear))
            {
                _logger.Warning($"Child order [{childOrder.Id}] of parent [{baseOrderId}] could not be bumped.");
                return Response.Fail($"Связанный заказ группы {childOrder.Id} нельзя сбампить");
            }
        }

        // The parent is enqueued before its children.
        EnqueueKitchenOrder(request, baseOrder);
        _logger.Information($"Kitchen order [{baseOrderId}] was enqueued.");

        foreach (var childOrder in childOrders)
        {
            EnqueueKitchenOrder(request, childOrder);
        }

        return Response.Success();
    }

    private void EnqueueKitchenOrder(BumpRequest request, IKitchenOrder kitchenOrder)
    {
        var eventContext = new EventContext(Guid.NewGuid(), kitchenOrder);

        // The BumpContext always carries the originally requested order id, not kitchenOrder.Id,
        // so every member of a group shares it. Each event gets a fresh Guid.
        var bumpContext = new BumpContext(request.OrderId, request.NeedToClear, request.TerminalCode);

        _eventQueueManager.Enqueue((eventContext, bumpContext));
    }

    private IReadOnlyCollection<IKitchenOrder> GetChildOrders(Guid baseOrderId) =>
        _pluginContextService.GetKitchenOrders()
            .Where(o => o.GroupKitchenOrderId.HasValue && o.GroupKitchenOrderId.Value == baseOrderId)
            .ToArray();

    /// <summary>
    /// Any exception from deserialization is caught, logged with the raw text, and turned into
    /// null.
    /// </summary>
    private BumpRequest? ParseRequest(string request)
    {
        try
        {
            return JsonConvert.DeserializeObject<BumpRequest>(request);
        }
        catch
        {
            _logger.Error($"Cannot parse provided bump request: {request}");

            return null;
        }
    }

    public void BumpOrder((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx)
    {
        // A cancelled dialog, or any result other than a number, ends the action silently.
        if (ctx.ViewManager.ShowInputDialog("Введите номер заказа", InputDialogTypes.Number) is not
            NumberInputDialogResult orderNumber) { return; }

        // If several orders share a number, the first one in the enumeration is bumped.
        var kitchenOrder = _pluginContextService.GetKitchenOrders().FirstOrDefault(o => o.Number == orderNumber.Number);

        if (kitchenOrder is null)
        {
            ctx.ViewManager.ShowErrorPopup($"Кухонного заказа с номером {orderNumber.Number} не обнаружено.");

            return;
        }

        _logger.Information($"BumpOrder from plugin`s menu. Order number: {orderNumber.Number}.");

        // NeedToClear is forced on. A failure Response is discarded here and shows up only in the
        // log.
        ProcessRequest(new BumpRequest { OrderId = kitchenOrder.Id, NeedToClear = true });
    }

    public void BumpAllOrders((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx)
    {
        var kitchenOrders = _pluginContextService.GetKitchenOrders();

        _logger.Information("BumpAllOrders from plugin`s menu. Order numbers: " +
                            $"{string.Join(", ", kitchenOrders.Select(i => i.Number))}.");

        // Each order becomes its own request, so one order's failure does not stop the rest.
        foreach (var kitchenOrder in kitchenOrders)
        {
            ProcessRequest(new BumpRequest { OrderId = kitchenOrder.Id, NeedToClear = true });
        }
    }

    public void BumpOrdersFromTerminal((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx)
    {
        // Terminals may be null, as in ProcessRequest; the chooser is then empty.
        var targetTerminals = _configurationManager.GetConfiguration().Terminals?.ToArray() ?? [];
        var index = ctx.ViewManager.ShowChooserPopup("Выберите терминал",
            targetTerminals.Select(i => i.Name).ToArray());
        // A negative index means no terminal was chosen.
        if (index < 0) { return; }
        var targetTerminal = targetTerminals[index];
        // The terminal mode is compared case-insensitively.
        var isMiniOrb = string.Equals(targetTerminal.TerminalMode, "MINIORB", StringComparison.OrdinalIgnoreCase);

        var kitchenOrders = _pluginContextService.GetKitchenOrders();

        _logger.Information($"BumpOrdersFromTerminal. Terminal name: {targetTerminal.Name}, code: {targetTerminal.Code}");

        foreach (var kitchenOrder in kitchenOrders)
        {
            if (isMiniOrb)
            {
                try
                {
                    // When the mode matches, each order is filled before it is bumped. An
                    // EntityNotFoundException skips only that order after a warning. Any other
                    // exception propagates and stops the loop.
                    _externalDataManager.FillMiniOrbBumpData(kitchenOrder);
                }
                catch (EntityNotFoundException e)
                {
                    _logger.Warning(e.Message);
                    continue;
                }
            }

            // NeedToClear keeps its default here, unlike the other two menu actions.
            ProcessRequest(new BumpRequest { OrderId = kitchenOrder.Id, TerminalCode = targetTerminal.Code });
        }
    }
}
