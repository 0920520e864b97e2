using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services
{
    /// <summary>
    /// Adapter for cloud context (forms communication channel between braratro and cloud (BO)).
    /// </summary>
    public sealed class CloudContextAdapter : ICloudContext
    {
        /// <summary>
        /// Each adapter owns its own context, and disposing the adapter disposes it.
        /// </summary>
        private readonly CloudContext _cloudContext = new CloudContext();

        public void Register(ICloudServiceFactory factory = null)
        {
            _cloudContext.Register(factory);
        }

        public void Dispose()
        {
            _cloudContext.Dispose();
        }
    }
}
