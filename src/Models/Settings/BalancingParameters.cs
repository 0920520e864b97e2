/*
 * Pairs a queue number with a collection of terminal codes. Both are set once in the constructor
 * and stored as given, with no check for null or empty collections.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings
{
    public sealed class BalancingParameters
    {
        public int Queue { get; private set; }
        public System.Collections.Generic.IReadOnlyCollection<string> TerminalCodes { get; private set; }
        public BalancingParameters(int queue, System.Collections.Generic.IReadOnlyCollection<string> terminalCodes)
        {
            Queue = queue;
            TerminalCodes = terminalCodes;
        }
    }
}
