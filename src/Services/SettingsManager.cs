/*
 * Builds the plugin's PluginSettings from the application settings store (Settings.Default).
 * GetSettings copies most values across directly, parses the balancing mode and the balancing
 * parameter strings through two private helpers, and fills a few values with fixed constants. The
 * injected logger records each malformed balancing entry, which is then skipped rather than
 * failing the whole load.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Properties;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Manages settings of the plugin.
    /// </summary>
    internal sealed class SettingsManager : ISettingsManager
    {
        private readonly ILog _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsManager"/> class.
        /// </summary>
        /// <param name="logger"></param>
        public SettingsManager(ILog logger)
        {
            // A null logger is rejected here because GetBalancingParameters logs through it for
            // every bad entry.
            CheckThat.IsNotNull(logger, nameof(logger));

            _logger = logger;
        }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <returns></returns>
        public PluginSettings GetSettings()
        {
            // This can be null when the setting itself is null; it is passed on to PluginSettings
            // unchanged.
            var balancingParameters = GetBalancingParameters(Settings.Default.BalancingParameters);
            var balancingMode = ParseBalancingMode(Settings.Default.BalancingMode);
            // Always false, independent of the UseReceiptTemplate setting passed just before it.
            var useReceipt = false;

            // Cache clearing values are fixed here and are not read from the settings store.
            var clearCacheSettings = new CacheClearingSettings(3, 0);

            return new PluginSettings("Brarovo.Front.Api.KdsBalancerPlugin",
                balancingMode,
                balancingParameters,
                Settings.Default.SpecialGrillTemplate,
                Settings.Default.PickListTemplate,
                Settings.Default.ClearTimeoutSec,
                Settings.Default.UseReceiptTemplate,
                useReceipt,
                clearingIntervalSec: 30, // default value since not using now
                Settings.Default.IsEnabled,
                Settings.Default.LogLevel,
                Settings.Default.DataTtlHours,
                clearCacheSettings,
                Settings.Default.KouEnabled,
                Settings.Default.KouEmployeeMealsPaymentTypeName,
                Settings.Default.KouComboExpirationTimeoutInMinutes,
                Settings.Default.KouComboServiceUrl,
                Settings.Default.KouCrmId,
                Settings.Default.KouPassword);
        }

        /// <summary>
        /// Matching ignores case, so "by_terminal" gives ByTerminal, while any unrecognised text
        /// such as "ROUND" falls back to Default.
        /// </summary>
        private BalancingMode ParseBalancingMode(string value)
        {
            if (value.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                return BalancingMode.Default;
            }

            if (value.Equals("BY_TERMINAL", StringComparison.OrdinalIgnoreCase))
            {
                return BalancingMode.ByTerminal;
            }

            return BalancingMode.Default;
        }

        /// <summary>
        /// Each entry has the form "queue|codes"; for example "2|T1,T2" yields queue 2 with codes
        /// ["T1", "T2"]. A null collection returns null rather than an empty list. Invalid entries
        /// are logged and skipped, so the result can be shorter than the input.
        /// </summary>
        private List<BalancingParameters> GetBalancingParameters(StringCollection values)
        {
            if (values == null)
            {
                _logger.Error($"Null or empty balancing parameters provided in settings.");
                return null;
            }

            List<BalancingParameters> balancingParameters = new List<BalancingParameters>(values.Count);

            foreach (var parameter in values)
            {
                if (String.IsNullOrEmpty(parameter))
                {
                    _logger.Error($"Null or empty balancing parameter provided in position [{values.IndexOf(parameter)}].");
                    continue;
                }

                // Exactly two parts are required, so "1" and "1|A|B" are both rejected.
                var separatedParameter = parameter.Split(new char[] { '|' });

                const int expectedSeparatedParameterLength = 2;

                if (separatedParameter.Length != expectedSeparatedParameterLength)
                {
                    _logger.Error($"Invalid balancing parameter string format: {parameter}");
                    continue;
                }

                var queuePart = separatedParameter[0];

                // TryParse with default styles accepts a sign and surrounding whitespace, so " -3"
                // parses to -3.
                if (String.IsNullOrEmpty(queuePart) || !Int32.TryParse(queuePart, out var queue))
                {
                    _logger.Error($"Invalid queue value: {queuePart}");
                    continue;
                }

                var terminalCodesPart = separatedParameter[1];

                if (String.IsNullOrEmpty(terminalCodesPart))
                {
                    _logger.Error($"Invalid terminal codes value: {terminalCodesPart}");
                    continue;
                }

                // Codes are not trimmed or filtered, so "T1, T2" gives " T2" and "T1,,T2" keeps an
                // empty code.
                var terminalCodes = terminalCodesPart.Split(new char[] { ',' });

                BalancingParameters balancingParameter = new BalancingParameters(queue, terminalCodes);

                balancingParameters.Add(balancingParameter);
            }

            return balancingParameters;
        }
    }
}
