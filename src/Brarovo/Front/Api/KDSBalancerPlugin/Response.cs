/*
 * Minimal reply with an error flag and message text.
 */
namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    public class Response
    {
        public bool error { get; set; }
        public string message { get; set; }
    }
}
