namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    public enum KVSAccessLevel
    {
        /// <summary>
        /// Values follow declaration order, View = 0 and Bump = 1. Reordering changes them.
        /// </summary>
        View,
        Bump
    }
}
