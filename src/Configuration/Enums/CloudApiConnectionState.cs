/*
 * Connection states that CloudApiConnectionService parses from notification text.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Enums
{
    public enum CloudApiConnectionState
    {
        Unknown,
        Alive,
        Inactive
    }
}
