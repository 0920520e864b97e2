/*
 * Result of applying a terminal's predicates: the access level under "action", an optional status
 * code to bump to, and a view mode string.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Adapter
{
    public sealed class PredicateResolution
    {
        [JsonProperty("action")]
        public KVSAccessLevel Action { get; set; }
        /// <summary>
        /// Nullable, so a missing or null value stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("bumpToStatusCode")]
        public int? BumpToStatusCode { get; set; }
        [JsonProperty("viewMode")]
        public string ViewMode { get; set; }
    }
}
