using System;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

/// <summary>
/// Adds buttons to the host's plugins and service menus; disposing a returned handle removes its
/// button.
/// </summary>
internal interface IButtonService
{
    IDisposable? AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback);

    IDisposable? AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback);
}
