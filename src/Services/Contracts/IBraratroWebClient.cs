using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Client for the vendor's cloud web API: reads the KDS configuration and sends terminal
    /// statuses.
    /// </summary>
    public interface IBraratroWebClient
    {
        KdsConfigResponse GetConfiguration();

        void SetTerminalStatus(SetTerminalStatusWebRequest request, CallSettings callSettings = null);
    }
}
