/*
 * SQL table names for order and balancing data, each wrapped in double quotes so it is used as a
 * quoted identifier, plus delimiters for joining value lists.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    public static class DatabaseConstants
    {
        /// <summary>
        /// The quotes matter here because ORDER is an SQL keyword.
        /// </summary>
        public const string OrderTableName = "\"Order\"";
        public const string OrderHistoryTableName = "\"OrderHistory\"";
        public const string OrderItemTableName = "\"OrderItem\"";
        public const string OrderItemHistoryTableName = "\"OrderItemHistory\"";
        public const string OrderItemRoutingTableName = "\"OrderItemRouting\"";
        public const string OrderTerminalRoutingTableName = "\"OrderTerminalRouting\"";
        public const string OrderItemSlipTableName = "\"OrderItemSlip\"";
        public const string BalanceResultTableName = "\"BalanceResult\"";

        internal const string ValuesDelimiter = ",";
        internal const string ValuesDelimiterWithCaret = ",\n";
    }
}
