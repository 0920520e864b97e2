/*
 * Hour and minute pair fixed at construction. The constructor accepts any int, so no time range is
 * enforced here.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings
{
    public sealed class CacheClearingSettings
    {
        public int Hour { get; }
        public int Minute { get; }
        public CacheClearingSettings(int hour, int minute)
        {
            Hour = hour;
            Minute = minute;
        }
    }
}
