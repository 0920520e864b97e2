/*
 * Filters that decide which orders a terminal shows, by order type ids, queue codes, source codes
 * and status strings, plus the bump target and per-status events.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    public sealed class OrdersPredicate
    {
        public List<Guid> ShowOrderTypes { get; set; }

        /// <summary>
        /// PrinterServiceCache takes the first entry as the terminal's queue code, so [12, 7] gives
        /// 12 and an empty list gives 0.
        /// </summary>
        public List<int> ShowQueueCodes { get; set; }

        public List<string> ShowSourceCodes { get; set; }

        public List<string> ShowStatuses { get; set; }

        public string BumpToStatusCode { get; set; }
        
        public bool EnableCustomBumpStatus { get; set; }

        public List<StatusEvent> StatusEvents { get; set; }
    }
}
