/*
 * Source of configuration pulled from braratroWeb. ConfigurationManager treats a null result as a
 * failed pull.
 */
using System.Threading;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts
{
    public interface IExternalConfigurationService
    {
        /// <summary>
        /// Получить конфигурацию из braratroWeb.
        /// </summary>
        PluginConfiguration GetConfigurationFromBraratroWeb(CancellationToken cancellationToken);
    }
}
