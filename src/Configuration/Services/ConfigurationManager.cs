/*
 * Holds the plugin's single in-memory configuration and keeps it in step with braratroWeb, KDS
 * pushes and a local JSON file. InitializeConfiguration runs at start: it prepares the file, tries
 * a pull from braratroWeb, and falls back to the file only when the pull yields nothing. Later
 * pulls and KDS pushes either create the configuration or update the existing object in place,
 * then write the file and raise ConfigurationChanged.
 * RegisterConfigurationFetchFromBraratroWebAsync separately registers the cloud service factory
 * through a scoped ICloudContext, retrying until it succeeds or is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    public sealed class ConfigurationManager : IConfigurationManager
    {
        private readonly IPluginLogger _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ICloudServiceFactory _cloudServiceFactory;
        private readonly IFileConfigurationService _fileConfigurationService;
        private readonly IExternalConfigurationService _externalConfigurationService;

        /// <summary>
        /// Null until the first successful load. Pulls and KDS pushes mutate this object in place,
        /// while Update replaces it, so a reference obtained earlier stops tracking changes after
        /// Update.
        /// </summary>
        private PluginConfiguration _configuration;

        public event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationManager"/>.
        /// </summary>
        public ConfigurationManager(
            IPluginLogger logger,
            IServiceScopeFactory scopeFactory,
            ICloudServiceFactory cloudServiceFactory,
            IFileConfigurationService fileConfigurationService,
            IExternalConfigurationService externalConfigurationService)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(scopeFactory, nameof(scopeFactory));
            CheckThat.IsNotNull(cloudServiceFactory, nameof(cloudServiceFactory));
            CheckThat.IsNotNull(fileConfigurationService, nameof(fileConfigurationService));
            CheckThat.IsNotNull(externalConfigurationService, nameof(externalConfigurationService));

            _logger = logger;
            _scopeFactory = scopeFactory;
            _cloudServiceFactory = cloudServiceFactory;
            _fileConfigurationService = fileConfigurationService;
            _externalConfigurationService = externalConfigurationService;
        }

        /// <summary>
        /// Returns null while no configuration has been loaded yet.
        /// </summary>
        public PluginConfiguration GetConfiguration() => _configuration;

        public async Task RegisterConfigurationFetchFromBraratroWebAsync(CancellationToken cancellationToken)
        {
            // Used only in the log message; the loop itself has no retry limit.
            var retry = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using (var scope = _scopeFactory.CreateScope())
                    using (var cloudContext = scope.ServiceProvider.GetRequiredService<ICloudContext>())
                    {
                        // Leaving the using blocks disposes the context and then the scope right
                        // after Register returns.
                        cloudContext.Register(_cloudServiceFactory);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // The post-increment logs the old value, so the first failure reports Retries
                    // = 0.
                    _logger.Error(ex, $"Couldn't register CloudOperation, retrying...; Retries = {retry++}");
                    // The delay does not observe the token, so cancellation is noticed only at the
                    // next loop check, up to 5 seconds later.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }

        public void InitializeConfiguration(CancellationToken cancellationToken)
        {
            // Must run before the pull: it sets the file path and the availability flag that the
            // pull's file write depends on.
            var configFileIsAvailable = _fileConfigurationService.TryInitConfigurationFile();
            // Can block for a long time, because it waits up to 15 seconds for CloudAPI and then
            // retries failed requests.
            var configurationWasUpdated = TryUpdateConfigurationFromBraratroWebInternal(cancellationToken);

            // A successful pull has already stored the configuration and written the file, so the
            // file is not read.
            if (configurationWasUpdated)
            {
                return;
            }

            // Without a remote config and without a file that could be found or created there is
            // nothing to start from.
            if (!configFileIsAvailable)
            {
                throw new Exception("Couldn't fetch plugin configuration!");
            }

            // Reached only when the file was found or created; an empty one reads as null and throws.
            _configuration = _fileConfigurationService.GetConfigurationFromFile()
                ?? throw new Exception("Couldn't initialize plugin configuration!");
        }

        /// <summary>
        /// Update configuration from braratroWeb.
        /// </summary>
        public void UpdateConfigurationFromBraratroWeb(CancellationToken cancellationToken)
        {
            TryUpdateConfigurationFromBraratroWebInternal(cancellationToken);
        }

        /// <summary>
        /// Update configuration from asyncDevices.
        /// </summary>
        public void UpdateConfigurationFromKds(KdsConfigResponse kdsConfigResponse)
        {
            // Precondition: kdsConfigResponse.Data is non-null, which CloudService checks before
            // calling.
            if (_configuration == null)
            {
                _configuration = PluginConfiguration.CreateFrom(kdsConfigResponse);
            }
            else
            {
                // No queue types are passed, so the existing QueueTypes are kept while QueueGroups
                // and Terminals are replaced.
                _configuration.Update(kdsConfigResponse.Data.QueueGroups, kdsConfigResponse.Data.Terminals);
            }

            // Does nothing if the file was never found or created.
            _fileConfigurationService.UpdateConfigurationFile(_configuration);
            OnConfigurationUpdated(_configuration);
        }

        /// <summary>
        /// Replaces the configuration and raises the event but does not write the file.
        /// </summary>
        public void Update(PluginConfiguration configuration)
        {
            _configuration = configuration;
            OnConfigurationUpdated(_configuration);
        }

        private bool TryUpdateConfigurationFromBraratroWebInternal(CancellationToken cancellationToken)
        {
            // Returns null on cancellation, on a null or invalid response, and after repeated
            // failures.
            var config = _externalConfigurationService.GetConfigurationFromBraratroWeb(cancellationToken);

            if (config == null)
            {
                _logger.Warning("Couldn't update configuration from braratroWeb!");
                return false;
            }

            if (_configuration == null)
            {
                _configuration = config;
            }
            else
            {
                // Queue types are passed too, so a braratroWeb pull replaces all three lists.
                _configuration.Update(config.QueueGroups, config.Terminals, config.QueueTypes);
            }

            // Сначала обновление файла конфигурации для того, чтобы значения сохранились, если не получиться обновиться удаленно.
            // Если на какой-то кассе плагин не запустилася, он должен получить конфигурацию из внешнего сервиса
            _fileConfigurationService.UpdateConfigurationFile(config);
            OnConfigurationUpdated(_configuration);

            return true;
        }

        /// <summary>
        /// Handlers run synchronously on the updating thread. With no subscribers, nothing is
        /// raised.
        /// </summary>
        private void OnConfigurationUpdated(PluginConfiguration configuration) =>
            ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(configuration));
    }
}
