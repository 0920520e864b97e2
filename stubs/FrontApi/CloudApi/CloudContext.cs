// Stand-in for the host vendor's cloud client, written for this project: the channel over which the
// cloud calls a plug-in's [CloudOperation] methods (the driver plays the cloud, Host.CallCloudOperation).
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.CloudApi.Client;

/// <summary>Creates the objects whose [CloudOperation] methods the cloud calls.</summary>
public interface ICloudServiceFactory
{
    T CreateService<T>();
}

/// <summary>
/// The channel over which the cloud calls a plug-in's [CloudOperation] methods. Registrations are
/// kept by the host for the life of the process (until Host.Reset), not by this object.
/// </summary>
public sealed class CloudContext : IDisposable
{
    private static readonly object _gate = new();
    private static readonly List<(MethodInfo Method, ICloudServiceFactory Factory)> _operations = new();

    /// <summary>Keeps every [CloudOperation] method of the factory's assembly, to be created through it.</summary>
    public void Register(ICloudServiceFactory factory)
    {
        var methods = factory.GetType().Assembly.GetTypes()
            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            .Where(method => method.IsDefined(typeof(CloudOperationAttribute)));
        lock (_gate)
        {
            _operations.AddRange(methods.Select(method => (method, factory)));
        }
    }

    /// <summary>The registration outlives this object.</summary>
    public void Dispose()
    {
    }

    internal static void Reset()
    {
        lock (_gate)
        {
            _operations.Clear();
        }
    }

    /// <summary>
    /// Calls the operation registered last under this method name with the request JSON as its
    /// argument; returns its result as JSON (null for none).
    /// </summary>
    internal static string Call(string operationName, string requestJson)
    {
        (MethodInfo Method, ICloudServiceFactory Factory) operation;
        lock (_gate)
        {
            operation = _operations.LastOrDefault(o => o.Method.Name == operationName);
        }

        if (operation.Method == null)
        {
            throw new InvalidOperationException($"No cloud operation {operationName} is registered.");
        }

        var service = typeof(ICloudServiceFactory).GetMethod(nameof(ICloudServiceFactory.CreateService))
            .MakeGenericMethod(operation.Method.DeclaringType)
            .Invoke(operation.Factory, null);
        var arguments = operation.Method.GetParameters()
            .Select(parameter => JsonConvert.DeserializeObject(requestJson, parameter.ParameterType))
            .ToArray();
        try
        {
            var result = operation.Method.Invoke(service, arguments);
            return operation.Method.ReturnType == typeof(void) ? null : JsonConvert.SerializeObject(result);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }
}

/// <summary>Marks a method the cloud may call.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CloudOperationAttribute : Attribute
{
}
