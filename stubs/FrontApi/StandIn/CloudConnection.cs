// Stand-in for the host's plug-in API, written for this project: the host's watch over its
// connection to the vendor cloud.
using System.Net;

namespace Brarovo.Front.Api.StandIn;

/// <summary>
/// Sends the external notification "CloudApiConnectionStatus": "Alive" when the cloud answers,
/// "Inactive" when it does not. A new subscriber is told the state at once (the cloud is asked),
/// everyone else when a cloud call finds it changed.
/// </summary>
internal static class CloudConnection
{
    public const string SubscriptionName = "CloudApiConnectionStatus";

    private static readonly object _gate = new();
    private static string _reported;

    public static void Reset()
    {
        lock (_gate)
        {
            _reported = null;
        }
    }

    /// <summary>Asks the cloud's root address and sends what it found.</summary>
    public static void Probe()
    {
        var request = WebRequest.Create(Host.CloudAddress);
        request.Timeout = 5000;
        bool answered;
        try
        {
            request.GetResponse().Dispose();
            answered = true;
        }
        catch (WebException e)
        {
            e.Response?.Dispose();
            answered = e.Response != null;
        }

        Send(answered ? "Alive" : "Inactive");
    }

    /// <summary>Sends the state when it differs from the one sent last.</summary>
    public static void Report(bool answered)
    {
        var state = answered ? "Alive" : "Inactive";
        lock (_gate)
        {
            if (_reported == state)
            {
                return;
            }
        }

        Send(state);
    }

    private static void Send(string state)
    {
        lock (_gate)
        {
            _reported = state;
        }

        Host.Operations.InvokeExternalNotification(SubscriptionName, state);
    }
}
