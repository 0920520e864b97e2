/*
 * Configuration for one kitchen display terminal as read from JSON: identity, view and terminal
 * mode, order and item predicates, printing settings and display flags. PrinterServiceCache reads
 * Id, Code, PrintingSection, PrintingStatus, OrdersPredicate and TerminalMode from each terminal
 * to build its lookups.
 */
using System;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config
{
    /// <summary>
    /// Used as a dictionary key in PrinterServiceCache; with no Equals or GetHashCode override,
    /// lookups match by reference, so only the same instance from the configuration finds its
    /// entry.
    /// </summary>
    public sealed class Terminal
    {
        /// <summary>
        /// Keys SectionByTerminalId, so two terminals with the same Id and a matched printing
        /// section make Dictionary.Add throw there.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// Keys SpecGrillTerminalByCode, so two SpecialGril terminals sharing a code make
        /// ToDictionary throw.
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("viewMode")]
        public string ViewMode { get; set; }
        [JsonProperty("isActive")]
        public bool IsActive { get; set; }
        [JsonProperty("bumpUnpaidOrders")]
        public bool BumpUnpaidOrders { get; set; }
        /// <summary>
        /// Must be set, with ShowQueueCodes set too, on every configured terminal, because
        /// PrinterServiceCache reads OrdersPredicate.ShowQueueCodes on each one.
        /// </summary>
        [JsonProperty("ordersPredicate")]
        public OrdersPredicate OrdersPredicate { get; set; }
        [JsonProperty("mainItemsPredicates")]
        public List<MainItemsPredicate> MainItemsPredicates { get; set; }
        [JsonProperty("showEmptyOrders")]
        public bool ShowEmptyOrders { get; set; }
        [JsonProperty("adjacentItemsPredicates")]
        public List<AdjacentItemsPredicate> AdjacentItemsPredicates { get; set; }
        [JsonProperty("backupTerminalCodes")] 
        public List<string> BackupTerminalCodes { get; set; }
        [JsonProperty("printingStatus")]
        public PrintingStatus PrintingStatus { get; set; }
        /// <summary>
        /// Null means no printing section and PrinterServiceCache skips the terminal; a Guid that
        /// matches no loaded section is skipped as well.
        /// </summary>
        [JsonProperty("printingSection")]
        public Guid? PrintingSection { get; set; }
        [JsonProperty("printerForPrinting")]
        public Guid? PrinterForPrinting { get; set; }
        [JsonProperty("printedDeleteItems")]
        public List<Guid> PrintedDeleteItems { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is only null if the JSON explicitly gives null.
        /// </summary>
        [JsonProperty("onPickListQueues")]
        public List<string> OnPickListQueues { get; set; } = new List<string>();
        [JsonProperty("changeQueueStatus")]
        public bool ChangeQueueStatus { get; set; }
        [JsonProperty("showOrderSource")]
        public bool ShowOrderSource { get; set; }
        [JsonProperty("orderSourceToShow")]
        public List<string> OrderSourceToShow { get; set; }
        [JsonProperty("showOrderType")]
        public bool ShowOrderType { get; set; }
        [JsonProperty("showOrderSection")]
        public bool ShowOrderSection { get; set; }
        [JsonProperty("showOrderItemPackingType")]
        public bool ShowOrderItemPackingType { get; set; }
        [JsonProperty("showQueueCode")]
        public bool ShowQueueCode { get; set; }
        [JsonProperty("showNonRevenuePayments")]
        public bool ShowNonRevenuePayments { get; set; }
        [JsonProperty("showCancelledOrders")]
        public bool ShowCancelledOrders { get; set; }
        [JsonProperty("bumpAllMultiOrders")]
        public bool BumpAllMultiOrders { get; set; }
        /// <summary>
        /// Starts empty for the same reason as OnPickListQueues.
        /// </summary>
        [JsonProperty("order_ids")]
        public List<Guid> OrderIds { get; set; } = new List<Guid>();
        /// <summary>
        /// PrinterServiceCache compares this with "EXPO" exactly and case-sensitively when picking
        /// expo terminals.
        /// </summary>
        [JsonProperty("terminalMode")]
        public string TerminalMode { get; set; }
        [JsonProperty("displayOrdersByPayment")]
        public List<PaymentSettings> DisplayOrdersByPayment { get; set; }
        /// <summary>
        /// Still serialized under "printedKitchenOrders" despite the Obsolete marker.
        /// </summary>
        [JsonProperty("printedKitchenOrders")]
        [Obsolete]
        public Dictionary<Guid, string> PrintedKitchenOrders { get; set; }
        [JsonProperty("showTagForDishesInTheCombo")]
        public bool ShowTagForDishesInTheCombo { get; set; }
    }
}
