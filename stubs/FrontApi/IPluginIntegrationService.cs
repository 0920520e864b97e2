// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api;

public interface IPluginIntegrationService
{
    /// <summary>The directory where the plug-in keeps its files.</summary>
    string GetDataStorageDirectoryPath();
}
