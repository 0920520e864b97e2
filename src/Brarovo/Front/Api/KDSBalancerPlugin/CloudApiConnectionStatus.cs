/*
 * Tracks the cloud API connection state reported through an external notification subscription and
 * exposes it as a wait handle that other code can block on. The static constructor subscribes
 * once, before the class is first used. Each distinct message then updates CurrentStatus and sets
 * or resets Connected.
 */
using System;
using System.Threading;

namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    public static class CloudApiConnectionStatus
    {
        private const string CloudApiConnectionStatusNotificationSubscriptionName = @"CloudApiConnectionStatus";
        /// <summary>
        /// Manual-reset and initially unsignaled, so waiters block until an "Alive" message arrives
        /// and stay released until "Inactive" resets it.
        /// </summary>
        public static readonly EventWaitHandle Connected = new EventWaitHandle(false, EventResetMode.ManualReset);
        
        public static string CurrentStatus { get; set; }

        static CloudApiConnectionStatus()
        {
            PluginContext.Operations
                .GetExternalNotificationSubscription(CloudApiConnectionStatusNotificationSubscriptionName)
                .Subscribe(OnExternalNotificationSubscription);
        }
        
        private static void OnExternalNotificationSubscription(string message)
        {
            if (message == CurrentStatus)
            {
                return;
            }
            
            // Stored before the switch, so an unknown message also becomes the current status and
            // leaves Connected as it was.
            CurrentStatus = message;
            
            switch (message)
            {
                case "Alive":
                    PluginContext.Log.Info("Cloud api connection status is \"Alive\".");
                    Connected.Set();
                    break;
                
                case "Inactive":
                    PluginContext.Log.Info("Cloud api connection status is \"Inactive\".");
                    Connected.Reset();
                    break;
                
                default:
                    PluginContext.Log.Error($"Unknown status of {CloudApiConnectionStatusNotificationSubscriptionName} Notification Subscription - \"{message}\".");
                    break;
            }
        }
    }
}
