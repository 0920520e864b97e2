/*
 * Balancing modes; Default is 0, so an unset value means Default.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums
{
    public enum BalancingMode
    {
        Default,
        ByTerminal
    }
}
