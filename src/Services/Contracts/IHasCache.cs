namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts
{
    /// <summary>
    /// Service with an in-memory cache that the cache clearing service empties once a day.
    /// </summary>
    public interface IHasCache
    {
        void ClearCache();
    }
}
