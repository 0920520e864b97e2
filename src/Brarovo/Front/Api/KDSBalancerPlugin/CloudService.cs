/*
 * Accepts a KDS configuration pushed through a cloud operation, logs it as JSON, and passes it to
 * Config.UpdateConfig only when it carries data.
 */
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.KDSBalancerPlugin {
    public class CloudService {
        [CloudOperation()]
        public void UpdateKdsConfig(KdsConfigResponse request) {            
            PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(request));
            if(request?.data != null) {
                Config.UpdateConfig(request);
            }
        }        
    }
}
