/*
 * Filters plugin log messages by a minimum level read once from the plugin settings, then forwards
 * the ones that pass to the wrapped ILog. The constructor reduces the configured level to one of
 * four values (None, Information, Warning or Error), and every public write method checks it
 * through IsEnabled before calling the matching ILog method.
 */
using System;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public sealed class PluginLogger : IPluginLogger
    {
        private readonly ILog _log;
        
        private readonly LogLevel _logLevel;

        public PluginLogger(ILog log, PluginSettings pluginSettings)
        {
            CheckThat.IsNotNull(log, nameof(log));
            CheckThat.IsNotNull(pluginSettings, nameof(pluginSettings));

            _log = log;
            _logLevel = GetCurrentLogLevel(pluginSettings);
            // This line calls ILog directly, not through IsEnabled, so the chosen level is written
            // even when it is None.
            log.Info($"[PluginLogger] Выбранный уровень логирования: {Enum.GetName(typeof(LogLevel), _logLevel)}");
        }

        public void Information(string message)
        {
            if (IsEnabled(LogLevel.Information))
            {
                _log.Info(message);
            }
        }

        public void Warning(string message)
        {
            if (IsEnabled(LogLevel.Warning))
            {
                _log.Warn(message);
            }
        }

        public void Error(string message)
        {
            if (IsEnabled(LogLevel.Error))
            {
                _log.Error(message);
            }
        }

        public void Error(Exception exception, string message)
        {
            if (IsEnabled(LogLevel.Error))
            {
                _log.Error(message, exception);
            }
        }

        /// <summary>
        /// A level of None turns off every message. Otherwise a message passes when its level is at
        /// least the configured one. For example, with Warning configured, Information (2) fails
        /// because 3 &lt;= 2 is false, while Error (4) passes.
        /// </summary>
        private bool IsEnabled(LogLevel logLevel)
        {
            if(_logLevel == LogLevel.None)
                return false;
            return _logLevel <= logLevel;
        }
        
        /// <summary>
        /// Trace and Debug are widened to Information, and Critical is folded into Error. This
        /// matches the methods the logger offers, which go no lower than Information and no higher
        /// than Error. Any value outside the enum falls to default and turns logging off.
        /// </summary>
        private LogLevel GetCurrentLogLevel(PluginSettings pluginSettings)
        {
            var logLevel = pluginSettings.LogLevel;
            switch(logLevel)
            {
                case LogLevel.None:
                    return LogLevel.None;
                case LogLevel.Trace:
                case LogLevel.Debug:
                case LogLevel.Information:
                    return LogLevel.Information;
                case LogLevel.Warning:
                    return LogLevel.Warning;
                case LogLevel.Error:
                case LogLevel.Critical:
                    return LogLevel.Error;
                default:
                    return LogLevel.None;
            }
        }
    }
}
