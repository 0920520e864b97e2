// Stand-in for the host vendor's cloud client, written for this project (compile surface; issue 4 makes it work).
namespace Brarovo.Front.Api.CloudApi.Client;

/// <summary>Calls routes of the vendor cloud.</summary>
public class CloudApiClient
{
    public void CallWeb(string apiRoute, CallSettings callSettings) =>
        throw new NotImplementedException("issue 4");

    public void CallWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings)
        where TRequest : class =>
        throw new NotImplementedException("issue 4");

    public TResponse CallWeb<TRequest, TResponse>(string apiRoute, TRequest request, CallSettings callSettings,
        Func<string, TResponse> responseParser)
        where TRequest : class
        where TResponse : class =>
        throw new NotImplementedException("issue 4");

    public Stream CallWebAndGetStream<TRequest>(string apiRoute, TRequest request, CallSettings callSettings)
        where TRequest : class =>
        throw new NotImplementedException("issue 4");

    public Stream CallAndGetStream<TRequest>(string apiRoute, TRequest request, CallSettings callSettings)
        where TRequest : class =>
        throw new NotImplementedException("issue 4");

    public TResponse Call<TRequest, TResponse>(string route, TRequest request, CallSettings callSettings,
        Func<string, TResponse> responseParser)
        where TRequest : class
        where TResponse : class =>
        throw new NotImplementedException("issue 4");
}

/// <summary>Options of one cloud call.</summary>
public sealed class CallSettings
{
}
