/*
 * Declares the cloud client's call shapes: web calls that return nothing, with or without a
 * request body, a web call returning a typed response, two calls returning the raw response
 * stream, and a typed call by route whose request may be null. Every call takes optional call
 * settings.
 */
using System;
using System.IO;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// The cloud API client's calls behind an interface, so services do not depend on the client
    /// class.
    /// </summary>
    public interface ICloudApiClient
    {
        void CallWeb(string apiRoute, CallSettings callSettings = null);

        void CallWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings = null)
            where TRequest : class;

        /// <summary>
        /// The optional parser receives the response text and builds TResponse from it; when null,
        /// parsing is left to the implementation.
        /// </summary>
        TResponse CallWeb<TRequest, TResponse>(
            string apiRoute,
            TRequest request,
            CallSettings callSettings = null,
            Func<string, TResponse> responseParser = null)
            where TRequest : class
            where TResponse : class;

        Stream CallWebAndGetStream<TRequest>(
            string apiRoute,
            TRequest request,
            CallSettings callSettings = null)
            where TRequest : class;

        Stream CallAndGetStream<TRequest>(
            string apiRoute,
            TRequest request,
            CallSettings callSettings = null)
            where TRequest : class;

        TResponse Call<TRequest, TResponse>(
            string route,
            TRequest request = null,
            CallSettings callSettings = null,
            Func<string, TResponse> responseParser = null)
            where TRequest : class
            where TResponse : class;
    }
}
