/*
 * Wraps a concrete CloudApiClient behind the ICloudApiClient interface, so callers can depend on
 * the interface. Every member passes its arguments straight to the wrapped client and returns what
 * that client returns. The adapter adds no caching, retry or change of its own.
 */
using System;
using System.IO;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public sealed class CloudApiClientAdapter : ICloudApiClient
    {
        /// <summary>
        /// This is the single wrapped client, set once in the constructor and used by every call.
        /// </summary>
        private readonly CloudApiClient _client;

        public CloudApiClientAdapter(CloudApiClient client)
        {
            // The client is checked for null up front, so the forwarding members below use _client
            // without checks of their own.
            CheckThat.IsNotNull(client, nameof(client));
            _client = client;
        }

        public void CallWeb(string apiRoute, CallSettings callSettings = null)
            => _client.CallWeb(apiRoute, callSettings);

        public void CallWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings = null)
            where TRequest : class
            => _client.CallWeb(apiRoute, request, callSettings);

        public TResponse CallWeb<TRequest, TResponse>(
            string apiRoute,
            TRequest request,
            CallSettings callSettings = null,
            Func<string, TResponse> responseParser = null)
            where TRequest : class
            where TResponse : class
            => _client.CallWeb(apiRoute, request, callSettings, responseParser);

        public Stream CallWebAndGetStream<TRequest>(
            string apiRoute,
            TRequest request,
            CallSettings callSettings = null)
            where TRequest : class
            => _client.CallWebAndGetStream(apiRoute, request, callSettings);

        public Stream CallAndGetStream<TRequest>(
            string apiRoute,
            TRequest request,
            CallSettings callSettings = null)
            where TRequest : class
            => _client.CallAndGetStream(apiRoute, request, callSettings);

        /// <summary>
        /// Unlike the CallWeb overloads, request defaults to null here, so a route can be called
        /// without a body.
        /// </summary>
        public TResponse Call<TRequest, TResponse>(
            string route,
            TRequest request = null,
            CallSettings callSettings = null,
            Func<string, TResponse> responseParser = null)
            where TRequest : class
            where TResponse : class
            => _client.Call(route, request, callSettings, responseParser);
    }
}
