using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Bump;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

/// <summary>
/// Accepts bump requests from other plugins, the plugins menu and the auto-bump service and
/// enqueues them as bump events.
/// </summary>
internal interface IBumpService
{
    string ProcessExternalRequest((string Request, string PluginCode, int PluginModuleId, Guid TerminalId) context);

    Response ProcessRequest(BumpRequest request);

    void BumpOrder((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx);

    void BumpAllOrders((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx);

    void BumpOrdersFromTerminal((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) ctx);
}
