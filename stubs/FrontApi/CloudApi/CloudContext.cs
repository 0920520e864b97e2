// Stand-in for the host vendor's cloud client, written for this project (compile surface; issue 4 makes it work).
namespace Brarovo.Front.Api.CloudApi.Client;

/// <summary>Creates the objects whose [CloudOperation] methods the cloud calls.</summary>
public interface ICloudServiceFactory
{
    T CreateService<T>();
}

/// <summary>The channel over which the cloud calls a plug-in's [CloudOperation] methods.</summary>
public sealed class CloudContext : IDisposable
{
    public void Register(ICloudServiceFactory factory) =>
        throw new NotImplementedException("issue 4");

    /// <summary>Nothing is opened yet, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}

/// <summary>Marks a method the cloud may call.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CloudOperationAttribute : Attribute
{
}
