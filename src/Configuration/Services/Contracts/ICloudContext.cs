using System;

using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts
{
    /// <summary>
    /// Represents contract of service which forms communication channel between braratro and cloud (BO).
    /// </summary>
    public interface ICloudContext : IDisposable
    {
        /// <summary>
        /// Register context for communication between braratro and cloud (BO).
        /// </summary>
        void Register(ICloudServiceFactory factory = null);
    }
}
