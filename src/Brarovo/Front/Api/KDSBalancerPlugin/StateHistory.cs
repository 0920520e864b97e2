/*
 * Plain settable data holder pairing an integer state with a timestamp and terminal string.
 */
using System;

namespace Brarovo.Front.Api.KDSBalancerPlugin
{
    public class StateHistory
    {
        public int state { get; set; }
        public DateTime changed { get; set; }
        public string terminal { get; set; }
    }
}
