/*
 * Calls two internal web routes through the cloud API client: one fetches a configuration object
 * that Json.NET deserializes, the other sends a terminal status and reads no response. Both go
 * through private helpers that log the route and then hand the call to CallWeb.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public sealed class BraratroWebClient : IBraratroWebClient
    {
        private readonly ICloudApiClient _apiClient;
        private readonly IPluginLogger _logger;

        /// <summary>
        /// One shared placeholder request object. GetConfiguration passes it because Get requires a
        /// class-typed request argument even when no payload is built.
        /// </summary>
        private static readonly object s_EmptyBody = new object();

        public BraratroWebClient(ICloudApiClient cloudApiClient, IPluginLogger logger)
        {
            // Both dependencies are checked with CheckThat before they are stored.
            CheckThat.IsNotNull(cloudApiClient, nameof(cloudApiClient));
            CheckThat.IsNotNull(logger, nameof(logger));

            _apiClient = cloudApiClient;
            _logger = logger;
        }

        public KdsConfigResponse GetConfiguration()
        {
            return Get<object, KdsConfigResponse>($"/api/internal/kor/config", s_EmptyBody);
        }

        public void SetTerminalStatus(SetTerminalStatusWebRequest request, CallSettings callSettings = null)
        {
            Send($"/api/internal/kor/terminal/set-status", request, callSettings);
        }

        private TResponse Get<TRequest, TResponse>(string apiRoute, TRequest request, CallSettings callSettings = null)
            where TRequest: class
            where TResponse: class
        {
            _logger.Information($"Sending request to iikoweb: Route = [{apiRoute}]");
            // Json.NET's DeserializeObject is passed to CallWeb as the converter, so the response
            // text becomes TResponse there.
            return _apiClient.CallWeb<TRequest, TResponse>(apiRoute, request, callSettings, JsonConvert.DeserializeObject<TResponse>);
        }

        /// <summary>
        /// Uses the CallWeb overload that takes no converter, so any response body is ignored.
        /// </summary>
        private void Send<TRequest>(string apiRoute, TRequest request, CallSettings callSettings = null)
            where TRequest: class
        {
            _logger.Information($"Sending request to iikoweb: Route = [{apiRoute}]");
            _apiClient.CallWeb(apiRoute, request, callSettings);
        }
    }
}
