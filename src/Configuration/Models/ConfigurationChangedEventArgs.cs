/*
 * Carries the configuration that ConfigurationManager sends with ConfigurationChanged. The object
 * passed is the manager's current configuration instance, not a separate snapshot.
 */
using System;

using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models
{
    public sealed class ConfigurationChangedEventArgs : EventArgs
    {
        public ConfigurationChangedEventArgs(PluginConfiguration configuration)
        {
            Configuration = configuration;
        }

        public PluginConfiguration Configuration { get; }
    }
}
