namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums
{
    public enum KVSAccessLevel
    {
        /// <summary>
        /// Values follow declaration order, Watch = 0 and Serve = 1. Reordering changes them.
        /// </summary>
        Watch,
        Serve
    }
}
