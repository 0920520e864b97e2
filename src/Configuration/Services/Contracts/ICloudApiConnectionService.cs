using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts
{
    /// <summary>
    /// Represent contract of cloudAPI connection service.
    /// </summary>
    public interface ICloudApiConnectionService
    {
        /// <summary>
        /// CloudAPI connection state.
        /// </summary>
        CloudApiConnectionState State { get; }

        /// <summary>
        /// Waits until cloudAPI is reachable.
        /// </summary>
        /// <param name="timeoutInSeconds"></param>
        void WaitForConnection(int timeoutInSeconds = 3);
    }
}
