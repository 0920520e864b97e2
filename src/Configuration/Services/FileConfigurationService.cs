/*
 * Keeps a copy of the plugin configuration as config.json in the plugin's data storage directory.
 * TryInitConfigurationFile must run first: it builds the path, creates the directory and an empty
 * file when they are missing, and records whether the file is available. Until that flag is set,
 * GetConfigurationFromFile returns null and UpdateConfigurationFile does nothing. Both read and
 * write JSON with Newtonsoft.Json. Errors are logged and turned into false or null results instead
 * of being thrown.
 */
using System;
using System.IO;

using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    public sealed class FileConfigurationService : IFileConfigurationService
    {
        private const string ConfigFileName = "config.json";

        /// <summary>
        /// Passed to both reading and writing. When reading, it lets Json.NET use a non-public
        /// parameterless constructor.
        /// </summary>
        private static readonly JsonSerializerSettings PluginConfigurationPrivateCtorSettings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        };

        private readonly IPluginLogger _logger;
        private readonly IPluginContextService _pluginContextService;

        /// <summary>
        /// Both fields are set only by TryInitConfigurationFile. Until then the path is null and
        /// the flag is false.
        /// </summary>
        private string _configFilePath;
        private bool _configFileExists;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileConfigurationService"/>.
        /// </summary>
        public FileConfigurationService(
            IPluginLogger logger,
            IPluginContextService pluginContextService)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));

            _logger = logger;
            _pluginContextService = pluginContextService;
        }

        public bool TryInitConfigurationFile()
        {
            // For a storage directory D, the path becomes D/config.json, so the directory checked
            // below is D itself.
            _configFilePath = Path.Combine(_pluginContextService.GetDataStorageDirectoryPath(), ConfigFileName);
            var directory = Path.GetDirectoryName(_configFilePath);

            if (!Directory.Exists(directory))
            {
                _logger.Information($"Directory [{directory}] is missing, trying to create...");

                try
                {
                    Directory.CreateDirectory(directory);
                    _logger.Information("Configuration file directory created successfully!");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Couldn't create configuration directory!");
                    // Without the directory the file cannot exist, so the availability flag stays
                    // false.
                    return false;
                }
            }

            _configFileExists = File.Exists(_configFilePath);

            if (_configFileExists)
            {
                return true;
            }

            _logger.Information("Configuration file is missing, trying to create...");

            try
            {
                // Creates a zero-length file and closes its handle at once, so later reads and
                // writes can open it.
                File.Create(_configFilePath).Dispose();
                _configFileExists = true;
                _logger.Information("Configuration file created successfully!");

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Couldn't create configuration file!");
                return false;
            }
        }

        public PluginConfiguration GetConfigurationFromFile()
        {
            // Returns null if initialization never ran or the file could not be found or created.
            if (!_configFileExists)
            {
                return null;
            }

            try
            {
                var fileContent = File.ReadAllText(_configFilePath);

                return JsonConvert.DeserializeObject<PluginConfiguration>(fileContent, PluginConfigurationPrivateCtorSettings);
            }
            catch (Exception ex)
            {
                // Malformed JSON or a read failure is reported as null, the same result as an
                // unavailable file.
                _logger.Error(ex, "Error parsing configuration file");
                return null;
            }
        }

        public void UpdateConfigurationFile(PluginConfiguration configuration)
        {
            // Writes made before the file is available are dropped without logging.
            if (!_configFileExists)
            {
                return;
            }

            try
            {
                var serializedConfiguration = JsonConvert.SerializeObject(configuration, PluginConfigurationPrivateCtorSettings);
                // Overwrites the whole file. On failure the error is logged and the in-memory
                // configuration is left as it was.
                File.WriteAllText(_configFilePath, serializedConfiguration);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Couldn't update configuration file");
            }
        }
    }
}
