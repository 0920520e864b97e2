/*
 * Maps a shown status to the status to bump to, with a flag for skipping forward to bump.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    public sealed class StatusEvent
    {
        public string ShowStatus { get; set; }

        public string BumpToStatus { get; set; }

        public bool SkipForwardToBump { get; set; }
    }
}
