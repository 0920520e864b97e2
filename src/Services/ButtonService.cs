/*
 * Registers plugin-menu and Windows-service-menu buttons by passing the caption and callback
 * straight to the plugin context service. The returned IDisposable, which may be null, comes from
 * that service unchanged.
 */
using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services;

internal sealed class ButtonService: IButtonService
{
    private readonly IPluginContextService _pluginContextService;

    public ButtonService(IPluginContextService pluginContextService)
    {
        CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));

        _pluginContextService = pluginContextService;
    }

    /// <summary>
    /// The callback receives the view manager and receipt printer as one tuple, matching the
    /// signature of BumpService's menu actions.
    /// </summary>
    public IDisposable? AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback) =>
             _pluginContextService.AddButtonToPluginsMenu(caption, callback);

    public IDisposable? AddButtonToWindowsServiceMenu(string caption, Action<IViewManager> callback) =>
        _pluginContextService.AddButtonToWindowsServiceMenu(caption, callback);
}
