/*
 * Receives KDS configuration pushed through the cloud API and hands it to the configuration
 * manager. UpdateKdsConfig carries the CloudOperation attribute. It logs a warning and ignores a
 * null response or one without Data. Otherwise it passes the response to
 * IConfigurationManager.UpdateConfigurationFromKds, which merges it, writes the file and raises
 * ConfigurationChanged.
 */
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    /// <summary>
    /// Service used for making cloud API requests.
    /// </summary>
    public sealed class CloudService
    {
        private readonly IPluginLogger _logger;

        private readonly IConfigurationManager _configurationManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudService" />.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="configurationManager"></param>
        public CloudService(
            IPluginLogger logger,
            IConfigurationManager configurationManager)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(configurationManager, nameof(configurationManager));

            _logger = logger;
            _configurationManager = configurationManager;
        }

        [CloudOperation]
        public void UpdateKdsConfig(KdsConfigResponse kdsConfigResponse)
        {
            // Only a missing Data object is filtered out here. Null or empty lists inside it still
            // reach the manager, unlike pulled configuration, which is checked with IsInvalid.
            if (kdsConfigResponse == null || kdsConfigResponse.Data == null)
            {
                _logger.Warning("Received empty KdsConfigResponse!");
                return;
            }

            _logger.Information("Received KdsConfigResponse");
            _configurationManager.UpdateConfigurationFromKds(kdsConfigResponse);
        }
    }
}
