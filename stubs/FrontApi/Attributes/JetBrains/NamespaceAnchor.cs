// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Attributes.JetBrains;

/// <summary>
/// The plug-in imports this namespace but uses nothing from it; a namespace exists only while
/// it holds a type, and an internal one adds no name a plug-in could see.
/// </summary>
internal static class NamespaceAnchor
{
}
