/*
 * Carries a terminal code, order and item ids, a state value, an optional count and a clear flag.
 */
using System;

namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    public class Request
    {
        public string terminal { get; set; }
        public Guid orderId { get; set; }
        public Guid itemId { get; set; }
        public int state { get; set; }
        public int? count { get; set; }
        public bool clear { get; set; }
    }
}
