// Stand-in for the host vendor's cloud client, written for this project: each call is a POST with
// a JSON body to the host's cloud address (Host.CloudAddress).
using System.Net;
using System.Text;
using Brarovo.Front.Api.StandIn;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.CloudApi.Client;

/// <summary>
/// Calls routes of the vendor cloud. A call whose answer is not a success status throws a
/// WebException; whether the cloud answered at all goes to the host's connection status.
/// </summary>
public class CloudApiClient
{
    public void CallWeb(string apiRoute, CallSettings callSettings) =>
        Post(apiRoute, null).Dispose();

    public void CallWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings)
        where TRequest : class =>
        Post(apiRoute, request).Dispose();

    /// <summary>Without a parser the answer is read as JSON.</summary>
    public TResponse CallWeb<TRequest, TResponse>(string apiRoute, TRequest request, CallSettings callSettings,
        Func<string, TResponse> responseParser)
        where TRequest : class
        where TResponse : class =>
        Parse(Post(apiRoute, request), responseParser);

    /// <summary>The caller disposes the stream.</summary>
    public Stream CallWebAndGetStream<TRequest>(string apiRoute, TRequest request, CallSettings callSettings)
        where TRequest : class =>
        Post(apiRoute, request);

    /// <summary>The caller disposes the stream.</summary>
    public Stream CallAndGetStream<TRequest>(string apiRoute, TRequest request, CallSettings callSettings)
        where TRequest : class =>
        Post(apiRoute, request);

    /// <summary>Without a parser the answer is read as JSON.</summary>
    public TResponse Call<TRequest, TResponse>(string route, TRequest request, CallSettings callSettings,
        Func<string, TResponse> responseParser)
        where TRequest : class
        where TResponse : class =>
        Parse(Post(route, request), responseParser);

    private static TResponse Parse<TResponse>(Stream answer, Func<string, TResponse> responseParser)
    {
        string text;
        using (var reader = new StreamReader(answer, Encoding.UTF8))
        {
            text = reader.ReadToEnd();
        }

        return responseParser != null ? responseParser(text) : JsonConvert.DeserializeObject<TResponse>(text);
    }

    /// <summary>Sends the request (null: an empty body) and returns the answer's body.</summary>
    private static Stream Post(string route, object request)
    {
        var web = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Host.CloudAddress), route));
        web.Method = "POST";
        web.ContentType = "application/json; charset=utf-8";
        var body = request == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
        web.ContentLength = body.Length;
        try
        {
            using (var stream = web.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            var answer = web.GetResponse();
            CloudConnection.Report(answered: true);
            return answer.GetResponseStream();
        }
        catch (WebException e)
        {
            // An error answer is closed here, or it would hold one of the host's connections.
            e.Response?.Close();
            CloudConnection.Report(answered: e.Response != null);
            throw;
        }
    }
}

/// <summary>Options of one cloud call; the stand-in has none.</summary>
public sealed class CallSettings
{
}
