using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Reads the plugin settings.
    /// </summary>
    internal interface ISettingsManager
    {
        PluginSettings GetSettings();
    }
}
