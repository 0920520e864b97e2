/*
 * Envelope for a KDS configuration snapshot, deserialized with Newtonsoft.Json.
 * ExternalConfigurationService rejects a pulled response when IsInvalid is true, while
 * CloudService only checks that Data is present.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models
{
    public sealed class KdsConfigResponse
    {
        /// <summary>
        /// Represent deserialized json by braratroWeb, that contains snapshot of braratroWeb database: QueueGroups, QueueTypes, Terminals.
        /// </summary>
        public KdsBalancerPlugin.Models.Dto.Config.Data Data { get; set; }

        public bool Error { get; set; }

        public bool Warning { get; set; }

        public bool FormValidationError { get; set; }

        /// <summary>
        /// True when Data or any of its three lists is null or empty. For example, two queue groups
        /// and types but zero terminals still count as invalid.
        /// </summary>
        [JsonIgnore]
        public bool IsInvalid => this.Data == null
                                  || this.Data.QueueTypes == null
                                  || this.Data.QueueTypes.Count == 0
                                  || this.Data.QueueGroups == null
                                  || this.Data.QueueGroups.Count == 0
                                  || this.Data.Terminals == null
                                  || this.Data.Terminals.Count == 0;
    }
}
