// Stand-in for the host's plug-in API, written for this project: the static entry point a plug-in uses.
using Brarovo.Front.Api.StandIn;

namespace Brarovo.Front.Api;

/// <summary>
/// The host services handed to a plug-in. In this stand-in they are the same objects for the
/// whole process; <see cref="Host.Reset"/> clears their state instead of replacing them, because
/// a plug-in may keep the references it read once.
/// </summary>
public static class PluginContext
{
    public static IOperationService Operations => Host.Operations;

    public static IPluginIntegrationService Integration => Host.Integration;

    public static INotificationService Notifications => Host.Notifications;

    public static ILog Log => Host.Log;

    /// <summary>Asks the host to stop the plug-in; the stand-in only records the reason (null allowed).</summary>
    public static void Shutdown(string reason) => Host.RecordShutdown(reason);
}
