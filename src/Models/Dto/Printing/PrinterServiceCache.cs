/*
 * Derives printing lookup tables from the restaurant sections, product tag groups and plugin
 * configuration. Sections and the two tag groups are fetched once in the constructor; the
 * configuration-derived maps are rebuilt by UpdateSettings, which the constructor also calls. Each
 * rebuild assigns newly built collections rather than editing the existing ones, so a
 * PrinterServiceCacheSnapshot taken earlier keeps the older maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Printing
{
    public sealed class PrinterServiceCache
    {
        public IReadOnlyList<IRestaurantSection> Sections { get; }

        public IReadOnlyDictionary<string, IRestaurantSection> SectionByTerminalId { get; private set; }

        public IReadOnlyDictionary<string, Models.Dto.Config.Terminal> SpecGrillTerminalByCode { get; private set; }

        public IReadOnlyDictionary<Models.Dto.Config.Terminal, int> QueueCodeByTerminal { get; private set; }

        public IReadOnlyDictionary<int, QueueGroup> QueueGroupByCode { get; private set; }

        public IReadOnlyList<Models.Dto.Config.Terminal> ExpoTerminals { get; private set; }

        public IProductTagGroup SmartGrillTag { get; }

        public IProductTagGroup PrintSpecGrillTag { get; }

        public PrinterServiceCache(IPluginContextService pluginContextService, PluginConfiguration pluginConfiguration)
        {
            Sections = pluginContextService.GetRestaurantSections();

            // Empty placeholders; UpdateSettings below replaces each one before the constructor
            // returns.
            SectionByTerminalId = new Dictionary<string, IRestaurantSection>();
            SpecGrillTerminalByCode = new Dictionary<string, Models.Dto.Config.Terminal>();
            QueueCodeByTerminal = new Dictionary<Models.Dto.Config.Terminal, int>();
            QueueGroupByCode = new Dictionary<int, QueueGroup>();
            ExpoTerminals = new List<Models.Dto.Config.Terminal>();

            var allProductTagGroups = pluginContextService.GetProductTagGroups();

            // Name match ignores case, so "smartgrill" also matches; the result is null when no
            // group has the name and the first group wins when several do.
            SmartGrillTag = allProductTagGroups.FirstOrDefault(ptg =>
                string.Equals(ptg.Name, SmartGrill, StringComparison.OrdinalIgnoreCase));

            PrintSpecGrillTag = allProductTagGroups.FirstOrDefault(ptg =>
                string.Equals(ptg.Name, GrillSlip, StringComparison.OrdinalIgnoreCase));

            // Needs Sections assigned first, since UpdateSettings matches terminals against it.
            UpdateSettings(pluginConfiguration);
        }

        // PublicAPI
        public void UpdateSettings(PluginConfiguration pluginConfiguration)
        {
            // Sections is not refetched here, so terminals are matched only against the sections
            // loaded at construction.
            var sectionByTerminalId = new Dictionary<string, IRestaurantSection>();

            foreach (var terminal in pluginConfiguration.Terminals)
            {
                // A terminal with no PrintingSection, or one whose Guid matches no loaded section,
                // gets no entry in the map.
                if (!terminal.PrintingSection.HasValue)
                    continue;

                var section = Sections.FirstOrDefault(s => s.Id == terminal.PrintingSection);

                // Add throws ArgumentException if two such terminals share an Id; nothing has been
                // assigned yet at that point, so all the earlier maps stay in place.
                if (section != null)
                    sectionByTerminalId.Add(terminal.Id, section);
            }

            SectionByTerminalId = sectionByTerminalId;

            // ToDictionary throws if two of these terminals share a Code; SectionByTerminalId has
            // already been replaced by then, while the maps below keep their previous values.
            SpecGrillTerminalByCode = pluginConfiguration
                .Terminals
                .Where(t => t.PrintingStatus == PrintingStatus.SpecialGril)
                .ToDictionary(t => t.Code, t => t);

            // Maps each terminal to the first entry of its ShowQueueCodes, so [12, 7] gives 12 and
            // an empty list gives 0; a null OrdersPredicate or ShowQueueCodes throws
            // NullReferenceException.
            QueueCodeByTerminal = pluginConfiguration
                .Terminals
                .ToDictionary(t => t, t => t.OrdersPredicate.ShowQueueCodes.FirstOrDefault());

            // Repeated queue group codes make ToDictionary throw.
            QueueGroupByCode = pluginConfiguration.QueueGroups.ToDictionary(qg => qg.Code, qg => qg);

            // Only terminals whose TerminalMode is exactly "EXPO", case-sensitive, and whose
            // PrintingStatus is PickList qualify.
            ExpoTerminals = pluginConfiguration.Terminals.Where(t => t.TerminalMode == "EXPO"
                                                                     && t.PrintingStatus == PrintingStatus.PickList).ToList();
        }

        /// <summary>
        /// Tag group names looked up once in the constructor.
        /// </summary>
        private const string SmartGrill = "SmartGrill";
        private const string GrillSlip = "PrintGrillSlip";
    }
}
