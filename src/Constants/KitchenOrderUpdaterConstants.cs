namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    /// <summary>
    /// Keys used to store and read order values; changing a string breaks values already saved
    /// under the old key.
    /// </summary>
    public static class KitchenOrderUpdaterConstants
    {
        /// <summary>
        /// Represent key of increment order cash number.
        /// </summary>
        public const string CashNumberKey = "ORDER_CASH_NUMBER";

        /// <summary>
        /// Represent key of kitchen order time.
        /// </summary>
        public const string KitchenOrderCreateTimeKey = "CreateTime";

        /// <summary>
        /// Represent key of order status.
        /// </summary>
        public const string OrderStatusKey = "ORDER_STATUS";

        /// <summary>
        /// Represent key of order revision.
        /// </summary>
        public const string RevisionKey = "ORDER_REVISION";

        /// <summary>
        /// Represent key of order total screen.
        /// </summary>
        public const string TotalScreenFlagKey = "ORDER_TOTAL_SCREEN";

        /// <summary>
        /// Represent key of the position to order total screen.
        /// </summary>
        public const string TotalTimeStampKey = "TotalTimeStamp";

        /// <summary>
        /// Represent key of the write off name.
        /// </summary>
        public const string WriteOffNameKey = "WRITEOFF_NAME";

        /// <summary>
        /// Represent key of the payment type (of write off).
        /// </summary>
        public const string WriteOffPaymentTypeNameKey = "WriteOffPaymentTypeName";

        /// <summary>
        /// Represent key of the time of the first save of order.
        /// </summary>
        public const string SaveTimeKey = "SaveTime";

        /// <summary>
        /// Represent key of the time when moved to payment.
        /// </summary>
        public const string OpenForPaymentTimeKey = "OpenForPaymentTime";

        /// <summary>
        /// Represent key of the payment time.
        /// </summary>
        public const string PaymentTimeKey = "PaymentTime";

        /// <summary>
        /// Represent key of the check whether it is payment terminal.
        /// </summary>
        public const string IsPaymentTerminalKey = "IsPaymentTerminal";

        /// <summary>
        /// Represent key of the check whether we just skipped car.
        /// </summary>
        public const string IsSkipCarKey = "IsSkipCarKey";

        /// <summary>
        /// Represent key of order open time stamp.
        /// </summary>
        public const string OrderOpenTimeStampKey = "OrderOpenTimeStamp";

        /// <summary>
        /// Represent key of call button click time stamp.
        /// </summary>
        public const string CallButtonClickTimeStampKey = "CallButtonClickTimeStamp";

        /// <summary>
        /// Represent key of order item product combo tag.
        /// </summary>
        public const string ComboTagsOrderItemKey = "ComboTag";

        /// <summary>
        /// Represent key of value in local storage.
        /// </summary>
        public const string PrintedItemsCountKey = "PrintedItemsCount";

        /// <summary>
        /// Represent key of value in local storage.
        /// </summary>
        public const string DeletedPrintedItemsCountKey = "DeletedPrintedItemsCount";


        /// <summary>
        /// Represent employee food value of payment type name.
        /// The payment type of this name is marked as order (it works this way).
        /// </summary>
        public const string EmployeeFoodPaymentTypeName = "Еда сотрудника";

        /// <summary>
        /// Represent write off value of payment type name.
        /// The payment type of this name is marked as order (it works this way).
        /// </summary>
        public const string WriteOffPaymentTypeName = "Списание";

        /// <summary>
        /// Represent order status for order itself: it adds total. 
        /// </summary>
        public const string OrderStatusTotalName = "Итого";

        /// <summary>
        /// Represent order status for order itself: it warns that order was paid. 
        /// </summary>
        public const string OrderStatusPaidName = "Оплачен";
    }
}
