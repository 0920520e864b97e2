// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.StandIn;

public sealed class RestaurantSection : IRestaurantSection
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

public sealed class OrderType : IOrderType
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

internal sealed class HostTerminalSettings : IHostTerminalSettings
{
    public HostTerminalSettings(bool isMainTerminal)
    {
        IsMainTerminal = isMainTerminal;
    }

    public bool IsMainTerminal { get; }
}
