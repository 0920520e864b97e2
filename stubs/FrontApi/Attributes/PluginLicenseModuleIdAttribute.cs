// Stand-in for the host's plug-in API, written for this project.
namespace Brarovo.Front.Api.Attributes;

/// <summary>The licence module a plug-in class runs under.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PluginLicenseModuleIdAttribute : Attribute
{
    public PluginLicenseModuleIdAttribute(int moduleId)
    {
        ModuleId = moduleId;
    }

    public int ModuleId { get; }
}
