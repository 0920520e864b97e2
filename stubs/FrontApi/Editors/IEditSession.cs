// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Editors;

/// <summary>A set of changes to host entities, committed together.</summary>
public interface IEditSession
{
}
