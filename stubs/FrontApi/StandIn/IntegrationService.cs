// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.StandIn;

internal sealed class IntegrationService : IPluginIntegrationService
{
    public string DataDirectory { get; set; }

    public string GetDataStorageDirectoryPath() =>
        DataDirectory ?? throw new InvalidOperationException("No data directory: call Host.Reset first.");
}
