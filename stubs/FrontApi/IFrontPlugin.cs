// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api;

/// <summary>Marks the class the host constructs as a plug-in.</summary>
public interface IFrontPlugin
{
}
