/*
 * Pulls the configuration from braratroWeb and turns it into a PluginConfiguration. It first waits
 * up to 15 seconds for ICloudApiConnectionService to report Alive, then calls the web client. It
 * returns null on cancellation, on a null or invalid response, or after ten failed calls.
 */
using System;
using System.Threading;

using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    public sealed class ExternalConfigurationService : IExternalConfigurationService
    {
        private static readonly TimeSpan s_RetryInterval = TimeSpan.FromSeconds(7);

        private readonly IPluginLogger _logger;
        private readonly IBraratroWebClient _braratroWebClient;
        private readonly ICloudApiConnectionService _cloudApiConnectionService;

        public ExternalConfigurationService(
            IPluginLogger logger,
            IBraratroWebClient braratroWebClient,
            ICloudApiConnectionService cloudApiConnectionService)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(braratroWebClient, nameof(braratroWebClient));
            CheckThat.IsNotNull(cloudApiConnectionService, nameof(cloudApiConnectionService));

            _logger = logger;
            _braratroWebClient = braratroWebClient;
            _cloudApiConnectionService = cloudApiConnectionService;
        }

        /// <summary>
        /// Get configuration file from braratroWeb.
        /// </summary>
        public PluginConfiguration GetConfigurationFromBraratroWeb(CancellationToken cancellationToken)
        {
            // Goes on after the timeout even if the connection never came up, and the request
            // below is attempted anyway.
            _cloudApiConnectionService.WaitForConnection(timeoutInSeconds: 15);
            const int MaxRetryCount = 10;

            // Counts only failed calls. If every call throws, ten calls are made, each followed by
            // a 7-second pause, about 70 seconds after the initial wait. The loop then ends
            // because retryCount has reached 10.
            var retryCount = 0;
            do
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Information("Fetching configuration from braratroWeb was cancelled!");
                    return null;
                }

                try
                {
                    var kdsConfigResponse = _braratroWebClient.GetConfiguration();
                    // A bad response is not retried: it returns null at once, whereas an exception
                    // leads to another attempt.
                    if (kdsConfigResponse == null || kdsConfigResponse.IsInvalid)
                    {
                        return null;
                    }

                    return PluginConfiguration.CreateFrom(kdsConfigResponse);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Error fetching configuration from braratroWeb, retrying... (Retries count = [{retryCount++}])");
                    // Returns true if the token is cancelled during the 7-second pause, which ends
                    // the method early instead of waiting out the interval.
                    var signaled = cancellationToken.WaitHandle.WaitOne(s_RetryInterval);

                    if (signaled)
                    {
                        _logger.Error("Retry of fetching the configuration from braratroWeb was canceled.");
                        return null;
                    }
                }
            } while (retryCount < MaxRetryCount);

            return null;
        }
    }
}
