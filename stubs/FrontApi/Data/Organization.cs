// Stand-in for the host's plug-in API, written for this project.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Organization;

public interface IHostTerminalSettings
{
    bool IsMainTerminal { get; }
}

public interface IOrderType : IEntity
{
}
