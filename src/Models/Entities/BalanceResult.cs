/*
 * Wraps one balance result for a kitchen order together with its JSON form and a creation time.
 * Create serializes a fresh result and stamps DateCreated with local now. The public constructor
 * rebuilds the object from stored JSON and keeps the date it is given. Either way, the JSON and
 * the in-memory result describe the same thing. Both directions use the same JsonUtils settings
 * object, so changing those settings also changes how earlier stored JSON is read back.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities
{
    public sealed class BalanceResult : Brarovo.Front.Api.KdsBalancerPlugin.Models.Contracts.IHasCreationDate
    {
        /// <summary>
        /// Readonly, so only a constructor sets it. GetBalanceResult hands back this instance and
        /// does not re-read BalanceResultJson.
        /// </summary>
        private readonly Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult _balanceResult;
        public System.Guid KitchenOrderId { get; private set; }
        public string BalanceResultJson { get; private set; }
        public System.DateTime DateCreated { get; private set; }
        /// <summary>
        /// Sets nothing, so GetBalanceResult returns null for an object built this way.
        /// </summary>
        private BalanceResult()
        {
        }
        private BalanceResult(System.Guid kitchenOrderId, Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult result)
        {
            KitchenOrderId = kitchenOrderId;
            _balanceResult = result;
            BalanceResultJson = Serialize(result);
            DateCreated = System.DateTime.Now;
        }
        /// <summary>
        /// Deserializes at construction, so malformed JSON throws here rather than later in
        /// GetBalanceResult.
        /// </summary>
        public BalanceResult(System.Guid kitchenOrderId, string balanceResultJson, System.DateTime dateCreated)
        {
            KitchenOrderId = kitchenOrderId;
            DateCreated = dateCreated;
            BalanceResultJson = balanceResultJson;
            _balanceResult = Deserialize(balanceResultJson);
        }
        public static Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.BalanceResult Create(System.Guid kitchenOrderId, Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult balanceResult)
        {
            return new Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities.BalanceResult(kitchenOrderId, balanceResult);
        }
        public Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult GetBalanceResult()
        {
            return _balanceResult;
        }
        private static string Serialize(Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult result)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(result, Brarovo.Front.Api.KdsBalancerPlugin.Utils.JsonUtils.AllTypeNameHandlingSettings);
        }
        private static Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult Deserialize(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult.IBalanceResult>(json, Brarovo.Front.Api.KdsBalancerPlugin.Utils.JsonUtils.AllTypeNameHandlingSettings);
        }
    }
}
