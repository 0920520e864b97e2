namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    /// <summary>
    /// Button captions shown to staff in the braratro UI.
    /// </summary>
    public static class ButtonTitles
    {
        public const string KdsResetAllOrders = "KDS: сбросить все заказы";
        public const string KdsResetTerminalOrders = "KDS: сбросить заказы терминала";
        public const string KdsResetOrder = "KDS: сбросить заказ";
        public const string KdsUpdateConfiguration = "KDS: обновить конфигурацию";
    }
}
