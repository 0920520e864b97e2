using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Constants
{
    /// <summary>
    /// Names must match those set up in braratro exactly.
    /// </summary>
    internal static class PrintConstants
    {
        /// <summary>
        /// Represents data dictionary value in braratro for the useful product feature.
        /// </summary>
        internal const string EnableProductTag = "Enable";

        /// <summary>
        /// Represents special grill screen print template name in braratro.
        /// </summary>
        internal const string SpecialGrillTemplate = "SpecialGrillTemplate";

        /// <summary>
        /// Represents pick list screen print template name in braratro.
        /// </summary>
        internal const string PickListTemplate = "PickListTemplate";
    }
}
