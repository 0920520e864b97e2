using System;
using System.Threading;
using System.Threading.Tasks;

using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts
{
    /// <summary>
    /// Holds the current plugin configuration, which is null until initialised or first updated.
    /// </summary>
    public interface IConfigurationManager
    {
        /// <summary>
        /// Raised after every successful update with the current instance.
        /// </summary>
        event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;

        /// <summary>
        /// Gets configuration.
        /// </summary>
        PluginConfiguration GetConfiguration();

        /// <summary>
        /// Регистрирует получение конфигурации от braratroWeb
        /// </summary>
        Task RegisterConfigurationFetchFromBraratroWebAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Начальная инициализация конфигурации (при запуске плагина).
        /// </summary>
        void InitializeConfiguration(CancellationToken cancellationToken);

        /// <summary>
        /// Обновить конфигурацию с получением ее из braratroWeb.
        /// </summary>
        void UpdateConfigurationFromBraratroWeb(CancellationToken cancellationToken);

        /// <summary>
        /// Обновить конфигурацию с получением ее из KDS.
        /// </summary>
        void UpdateConfigurationFromKds(KdsConfigResponse kdsConfigResponse);

        /// <summary>
        /// Обновить локальную конфигурацию.
        /// </summary>
        void Update(PluginConfiguration configuration);
    }
}
