/*
 * Registers one concrete class as a singleton and exposes it under several service types, all of
 * which resolve to that single instance. The generic overloads only turn their type arguments into
 * the Type array.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSingletonAs<TService>(
        this IServiceCollection services,
        params Type[] interfaceTypes
    ) where TService : class
    {
        // TryAdd leaves an existing TService registration in place, so repeated calls share one
        // concrete registration.
        services.TryAddSingleton<TService>();
        foreach (Type requestType in interfaceTypes)
        {
            // This check runs after the concrete type is already registered, so a failing call
            // still leaves TService registered.
            if (!requestType.IsAssignableFrom(typeof(TService)))
            {
                throw new InvalidOperationException(typeof(TService).Name + " is not assignable from " + requestType.Name);
            }
            // The factory forwards to the TService singleton instead of building a new object.
            // Calling this again for the same type adds another registration that resolves to the
            // same instance.
            services.AddSingleton(requestType, sp => sp.GetRequiredService<TService>());
        }
        return services;
    }

    public static IServiceCollection AddSingletonAs<TService, T1>(
        this IServiceCollection services
    ) where TService : class
    {
        return services.AddSingletonAs<TService>(typeof(T1));
    }

    public static IServiceCollection AddSingletonAs<TService, T1, T2>(
        this IServiceCollection services
    ) where TService : class
    {
        return services.AddSingletonAs<TService>(typeof(T1), typeof(T2));
    }

    public static IServiceCollection AddSingletonAs<TService, T1, T2, T3>(
        this IServiceCollection services
    ) where TService : class
    {
        return services.AddSingletonAs<TService>(typeof(T1), typeof(T2), typeof(T3));
    }
}
