/*
 * Tracks the CloudAPI connection state from external notifications and lets callers block until it
 * reports Alive. The constructor subscribes to the "CloudApiConnectionStatus" notification. Each
 * message is parsed into CloudApiConnectionState: a change to Alive sets a manual-reset event and
 * a change to Inactive resets it. WaitForConnection waits on that event with a timeout, so
 * ExternalConfigurationService goes on either once Alive has been seen or after the timeout.
 * Dispose ends the subscription and releases the event.
 */
using System;
using System.Threading;

using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Enums;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    /// <summary>
    /// Represents cloudApi connection service. 
    /// </summary>
    public sealed class CloudApiConnectionService : ICloudApiConnectionService, IDisposable
    {
        private const string SubscriptionName = "CloudApiConnectionStatus";
        private readonly IPluginLogger _logger;
        private readonly IPluginContextService _pluginContextService;

        private readonly IDisposable _externalNotificationSubscription;
        /// <summary>
        /// Starts unsignaled, so any wait made before the first Alive notification runs to its
        /// timeout.
        /// </summary>
        private readonly ManualResetEventSlim _connectionStateChangedEvent;

        public CloudApiConnectionState State { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudApiConnectionService"/>.
        /// </summary>
        /// <param name="pluginContextService"></param>
        /// <param name="logger"></param>
        public CloudApiConnectionService(
            IPluginContextService pluginContextService,
            IPluginLogger logger)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));

            _logger = logger;
            _pluginContextService = pluginContextService;

            _connectionStateChangedEvent = new ManualResetEventSlim(false);
            _externalNotificationSubscription = _pluginContextService.SubscribeToExternalNotification(
                SubscriptionName,
                OnNotification);
        }

        private void OnNotification(string connectionState)
        {
            // Names match regardless of case, so "alive" and "ALIVE" both parse to Alive.
            // Unparsable text is logged and leaves the state and event untouched.
            if (!Enum.TryParse<CloudApiConnectionState>(connectionState, ignoreCase: true, out var parsed))
            {
                _logger.Error($"Unknown connection state received: [{connectionState}]");
                return;
            }

            // A repeated notification of the current state is ignored, so it is neither logged
            // again nor applied to the event.
            if (parsed == State)
            {
                return;
            }

            _logger.Information($"CloudAPI connection state changed to: [{connectionState}]");
            State = parsed;

            // Unknown has no case here: the state is updated but the event keeps whatever signal
            // it had.
            switch (parsed)
            {
                case CloudApiConnectionState.Alive:
                    _connectionStateChangedEvent.Set();
                    break;
                case CloudApiConnectionState.Inactive:
                    _connectionStateChangedEvent.Reset();
                    break;
            }
        }

        public void WaitForConnection(int timeoutInSeconds = 3)
        {
            // Returns the same way after a signal or a timeout. Callers that need to know whether
            // the connection came up must read State.
            _connectionStateChangedEvent.Wait(TimeSpan.FromSeconds(timeoutInSeconds));
        }

        public void Dispose()
        {
            _externalNotificationSubscription.Dispose();
            _connectionStateChangedEvent.Dispose();
        }
    }
}
