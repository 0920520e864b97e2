namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    /// <summary>
    /// Represent const values of external operation.
    /// </summary>
    public static class ExternalOperationConstants
    {
        /// <summary>
        /// Represent name of the external service.
        /// </summary>
        public const string ServiceName = "Brarovo.Front.Api.KDSBalancerPlugin";

        /// <summary>
        /// Represent name of operation: get terminal status.
        /// </summary>
        public const string GetTerminalStatusOperation = "GetTerminalStatus";
        /// <summary>
        /// Represent name of operation: change terminal status.
        /// </summary>
        public const string ChangeTerminalStatusOperation = "ChangeTerminalStatus";
        /// <summary>
        /// Represent name of operation: bump (order related).
        /// </summary>
        public const string BumpOperation = "Bump";
        /// <summary>
        /// Represent name of operation: get last orders (for notification to terminal).
        /// </summary>
        public const string GetLastOrdersOperation = "GetLastOrders";
        /// <summary>
        /// Represent name of operation: set status of a batch of terminals.
        /// </summary>
        public const string SetBatchTerminalStatusOperation = "SetBatchTerminalStatus";
        /// <summary>
        /// Represent name of operation: get terminals.
        /// </summary>
        public const string GetTerminalsOperation = "GetTerminals";

    }
}
