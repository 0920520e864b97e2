/*
 * Holds the current lookup tables of a PrinterServiceCache in one object so readers work from one
 * consistent set. The constructor copies references only; because UpdateSettings swaps in newly
 * built collections instead of changing the old ones, a snapshot keeps the maps as they were when
 * it was taken, even after later updates.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Printing
{
    public sealed class PrinterServiceCacheSnapshot
    {
        public IReadOnlyList<IRestaurantSection> Sections { get; private set; }

        public IReadOnlyDictionary<string, IRestaurantSection> SectionByTerminalId { get; private set; }

        public IReadOnlyDictionary<string, Config.Terminal> SpecGrillTerminalByCode { get; private set; }

        public IReadOnlyDictionary<Config.Terminal, int> QueueCodeByTerminal { get; private set; }

        public IReadOnlyDictionary<int, QueueGroup> QueueGroupByCode { get; private set; }

        public IReadOnlyList<Config.Terminal> ExpoTerminals { get; private set; }

        public IProductTagGroup SmartGrillTag { get; private set; }

        public IProductTagGroup PrintSpecGrillTag { get; private set; }

        /// <summary>
        /// Take a new snapshot after UpdateSettings to see the rebuilt maps; Sections and the tag
        /// groups are set only in the cache's constructor, so every snapshot of the same cache
        /// shares them.
        /// </summary>
        public PrinterServiceCacheSnapshot(PrinterServiceCache printerServiceCache)
        {
            Sections = printerServiceCache.Sections;
            SectionByTerminalId = printerServiceCache.SectionByTerminalId;
            SpecGrillTerminalByCode = printerServiceCache.SpecGrillTerminalByCode;
            QueueCodeByTerminal = printerServiceCache.QueueCodeByTerminal;
            QueueGroupByCode = printerServiceCache.QueueGroupByCode;
            ExpoTerminals = printerServiceCache.ExpoTerminals;
            SmartGrillTag = printerServiceCache.SmartGrillTag;
            PrintSpecGrillTag = printerServiceCache.PrintSpecGrillTag;
        }
    }
}
