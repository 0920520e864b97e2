/*
 * Resolves cloud service instances from the dependency injection container. ConfigurationManager
 * passes this factory to ICloudContext.Register. GetRequiredService throws when the requested type
 * is not registered.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    internal class CloudServiceFactory : ICloudServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public CloudServiceFactory(IServiceProvider serviceProvider)
        {
            CheckThat.IsNotNull(serviceProvider, nameof(serviceProvider));
            _serviceProvider = serviceProvider;
        }

        public T CreateService<T>()
        {
            return _serviceProvider.GetRequiredService<T>();
        }
    }
}
