/*
 * Wraps a read-only collection of per-terminal routing info, stored as given, including null.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Context
{
    public sealed class TerminalRoutingContext
    {
        public IReadOnlyCollection<TerminalRoutingInfo> TerminalsRouting { get; }

        public TerminalRoutingContext(IReadOnlyCollection<TerminalRoutingInfo> terminalsRouting)
        {
            TerminalsRouting = terminalsRouting;
        }
    }
}
