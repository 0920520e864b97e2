namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    /// <summary>
    /// Values match payment view mode strings from the configuration; the comparisons are
    /// case-sensitive string compares.
    /// </summary>
    internal static class PaymentViewMode
    {
        /// <summary>
        /// Represents visible payment type (show as standard payment in braratro).
        /// </summary>
        public const string Visible = "VISIBLE";

        /// <summary>
        /// Represents visible payment type, but as writeoff in plugin.
        /// </summary>
        public const string VisibleAsWriteoff = "VISIBLE_AS_WRITEOFF";

        /// <summary>
        /// Represents visible payment type, but as staff meal in plugin.
        /// </summary>
        public const string VisibleAsStaffMeal = "VISIBLE_AS_STAFF_MEAL";

        /// <summary>
        /// Represents invisible payment type (do not show in braratro).
        /// </summary>
        public const string Invisible = "INVISIBLE";
    }
}
