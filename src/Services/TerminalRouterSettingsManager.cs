/*
 * Builds per-terminal routing lookups from a plugin configuration and serves them to concurrent
 * readers. UpdateSettings, also run by the constructor, walks the configured terminals into fresh
 * collections: order and item predicates, payment view modes, hidden payments and the chosen
 * backup terminal. The fresh collections are then swapped into the fields under a write lock.
 * Every getter takes the read lock and answers from whichever set of collections was last swapped
 * in. Unknown terminal codes get a null or empty answer rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing.Predicates;

using ViewMode = System.String;
using PaymentTypeId = System.Guid;
using TerminalCode = System.String;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    // Keeps predicates in memory so access to them is fast
    internal sealed class TerminalRouterSettingsManager : IDisposable
    {
        /// <summary>
        /// Guards the reference swap in UpdateSettingsInternal against the getters, so a reader
        /// sees either the whole old set of lookups or the whole new one.
        /// </summary>
        private readonly ReaderWriterLockSlim _configLock;

        /// <summary>
        /// Holds what one terminal with an orders predicate needs at lookup time, keyed by terminal
        /// code in _terminalsSettings.
        /// </summary>
        private class TerminalSettings
        {
            public OrderPredicate OrderPredicate { get; set; }
            public OrderItemPredicate[] ItemPredicates { get; set; }
            public Dictionary<PaymentTypeId, ViewMode> PaymentsViewMode { get; set; } = new();
            public HashSet<PaymentTypeId> InvisiblePayments { get; set; } = new();
        }

        /// <summary>
        /// Only terminals that have an orders predicate, kept in configuration order.
        /// </summary>
        private List<Terminal> _processingTerminals;

        /// <summary>
        /// Codes of processing terminals configured without item predicates. Terminals absent from
        /// this set are treated as having item predicates.
        /// </summary>
        private HashSet<TerminalCode> _noItemsPredicatesTerminals;
        private Dictionary<TerminalCode, TerminalSettings> _terminalsSettings;

        /// <summary>
        /// Maps every configured terminal code to its resolved backup code, or null when it lists
        /// no backups or none of them is active.
        /// </summary>
        private Dictionary<TerminalCode, TerminalCode?> _terminalBackupCodes;

        public IReadOnlyCollection<Terminal> Terminals
        {
            get
            {
                _configLock.EnterReadLock();

                try
                {
                    return _processingTerminals;
                }
                finally
                {
                    _configLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Counts the terminals added to _processingTerminals during the latest update.
        /// </summary>
        public int TerminalsCount { get; private set; }

        public TerminalRouterSettingsManager(PluginConfiguration pluginConfiguration)
        {
            // The lock must exist before UpdateSettings runs, because the update enters its write
            // lock.
            _configLock = new ReaderWriterLockSlim();
            UpdateSettings(pluginConfiguration);
        }

        public void Dispose()
        {
            _configLock?.Dispose();
        }

        public void UpdateSettings(PluginConfiguration pluginConfiguration)
        {
            UpdateSettingsInternal(pluginConfiguration);
        }

        /// <summary>
        /// Looks up the backup code resolved at update time. Both an unknown code and a terminal
        /// without an active backup yield null.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        /// <returns>null when there is no backup terminal</returns>
        public TerminalCode? GetBackupTerminalCode(TerminalCode terminalCode)
        {
            _configLock.EnterReadLock();

            try
            {
                return _terminalBackupCodes.TryGetValue(terminalCode, out var backUpTerminal)
                    ? backUpTerminal
                    : null;
            }
            finally
            {
                _configLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the payment types whose view mode was configured as INVISIBLE for this terminal.
        /// An unknown terminal gets an empty array.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public IReadOnlyCollection<PaymentTypeId> GetInvisiblePayments(TerminalCode terminalCode)
        {
            _configLock.EnterReadLock();

            try
            {
                return _terminalsSettings.TryGetValue(terminalCode, out var terminalSettings)
                    ? terminalSettings.InvisiblePayments
                    : Array.Empty<PaymentTypeId>();
            }
            finally
            {
                _configLock.ExitReadLock();
            }
        }
        
        /// <summary>
        /// Any code not recorded as lacking item predicates yields true, including codes that are
        /// not configured at all.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public bool HasItemPredicates(TerminalCode terminalCode)
        {
            _configLock.EnterReadLock();

            try
            {
                return !_noItemsPredicatesTerminals.Contains(terminalCode);
            }
            finally
            {
                _configLock.ExitReadLock();
            }
        }

        /// <returns>null when not defined</returns>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public ViewMode GetFirstPaymentViewMode(TerminalCode terminalCode, IEnumerable<PaymentTypeId> paymentIds)
        {
            // Returns null when the terminal is unknown or has no payment view modes. Otherwise
            // the first payment in the caller's sequence with a configured mode decides the
            // result.
            _configLock.EnterReadLock();

            try
            {
                if (!_terminalsSettings.TryGetValue(terminalCode, out var terminalSettings))
                {
                    return null;
                }

                var paymentsViewMode = terminalSettings.PaymentsViewMode;

                if (paymentsViewMode.Count == 0)
                {
                    return null;
                }

                // The caller's order decides which mode wins. For ids [A, B] with only B mapped to
                // "X", A is skipped and "X" is returned.
                foreach (var paymentId in paymentIds)
                {
                    if (paymentsViewMode.TryGetValue(paymentId, out var viewMode))
                    {
                        return viewMode;
                    }
                }

                return null;
            }
            finally
            {
                _configLock.ExitReadLock();
            }
        }

        /// <returns>Order predicate or null if it's not set for given terminal.</returns>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public OrderPredicate GetOrderPredicate(TerminalCode terminalCode)
        {
            // Returns null both for an unknown terminal and for one without an orders predicate,
            // since only terminals with a predicate are stored.
            _configLock.EnterReadLock();

            try
            {
                return _terminalsSettings.TryGetValue(terminalCode, out var terminalSettings)
                    ? terminalSettings.OrderPredicate
                    : null;
            }
            finally
            {
                _configLock.ExitReadLock();
            }
        }

        /// <returns>Order item predicates or empty collection if it's not set for given terminal.</returns>
        [SuppressMessage("ReSharper", "InconsistentlySynchronizedField")]
        public IReadOnlyCollection<OrderItemPredicate> GetOrderItemPredicates(TerminalCode terminalCode)
        {
            _configLock.EnterReadLock();

            try
            {
                // Terminals without item predicates store an empty array, so callers only get an
                // empty collection, never null, whether or not the terminal is known.
                return _terminalsSettings.TryGetValue(terminalCode, out var terminalSettings)
                    ? terminalSettings.ItemPredicates
                    : Array.Empty<OrderItemPredicate>();
            }
            finally
            {
                _configLock.ExitReadLock();
            }
        }

        private void UpdateSettingsInternal(PluginConfiguration pluginConfiguration)
        {
            // The counter is rebuilt from zero on every update while the loop below counts the
            // processing terminals.
            TerminalsCount = 0;
            var terminalSettingsPredicates = new Dictionary<TerminalCode, TerminalSettings>(
                pluginConfiguration.Terminals.Count);
            var processingTerminals = new List<Terminal>(pluginConfiguration.Terminals.Count);
            var noItemsPredicatesTerminals = new HashSet<TerminalCode>(pluginConfiguration.Terminals.Count);
            var activeTerminals = new HashSet<TerminalCode>(pluginConfiguration.Terminals.Count);
            var terminalsBackupCodes = new Dictionary<TerminalCode, TerminalCode?>(pluginConfiguration.Terminals.Count);

            // The first pass records active codes for every terminal, including ones that are
            // skipped later. This lets the backup pass consider any active terminal as a backup.
            foreach (var terminal in pluginConfiguration.Terminals)
            {
                if (terminal.IsActive)
                {
                    activeTerminals.Add(terminal.Code);
                }

                // Terminals without an orders predicate are not routed to, so they get no settings
                // entry.
                if (terminal.OrdersPredicate == null)
                {
                    continue;
                }

                processingTerminals.Add(terminal);
                TerminalsCount++;
                var terminalSettings = new TerminalSettings
                {
                    OrderPredicate = OrderPredicate.CreateFrom(terminal.OrdersPredicate)
                };

                // Such terminals get an empty array and are marked in noItemsPredicatesTerminals,
                // which HasItemPredicates reads.
                if (terminal.MainItemsPredicates.IsNullOrEmpty())
                {
                    noItemsPredicatesTerminals.Add(terminal.Code);
                    terminalSettings.ItemPredicates = Array.Empty<OrderItemPredicate>();
                }
                else
                {
                    terminalSettings.ItemPredicates = terminal.MainItemsPredicates
                        .Select(OrderItemPredicate.CreateFrom)
                        .ToArray();
                }

                // Each payment entry records its view mode. A later entry for the same payment
                // type overwrites an earlier one.
                if (!terminal.DisplayOrdersByPayment.IsNullOrEmpty())
                {
                    foreach (var payment in terminal.DisplayOrdersByPayment)
                    {
                        ExtractPaymentSettings(terminalSettings, payment);
                    }
                }

                // If two terminals share a code, the settings of the later one replace the earlier
                // ones.
                terminalSettingsPredicates[terminal.Code] = terminalSettings;
            }

            // Backup resolution needs the complete activeTerminals set, so it runs as a second
            // pass after the first loop.
            foreach (var terminal in pluginConfiguration.Terminals)
            {
                if (terminal.BackupTerminalCodes.IsNullOrEmpty())
                {
                    terminalsBackupCodes[terminal.Code] = null;
                    continue;
                }

                // The backup is the first active terminal in configuration order whose code
                // appears in the list, not the first entry of BackupTerminalCodes. For example,
                // with backups [T2, T1] and both active, T1 wins if it is configured before T2.
                var backupTerminal = pluginConfiguration.Terminals.FirstOrDefault(
                    bt => !string.IsNullOrEmpty(bt.Code) && activeTerminals.Contains(bt.Code)
                                                         && terminal.BackupTerminalCodes.Contains(bt.Code));

                terminalsBackupCodes[terminal.Code] = backupTerminal?.Code;
            }

            // All lookups are built outside the lock, so the write lock is held only for four
            // reference assignments.
            _configLock.EnterWriteLock();

            try
            {
                _terminalBackupCodes = terminalsBackupCodes;
                _noItemsPredicatesTerminals = noItemsPredicatesTerminals;
                _processingTerminals = processingTerminals;
                _terminalsSettings = terminalSettingsPredicates;
            }
            finally
            {
                _configLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Records the payment's view mode and adds the payment type to the hidden set when that
        /// mode is INVISIBLE.
        /// </summary>
        private static void ExtractPaymentSettings(TerminalSettings terminalSettings, PaymentSettings payment)
        {
            terminalSettings.PaymentsViewMode[payment.PaymentTypeId] = payment.ViewMode;

            const string invisiblePaymentViewMode = "INVISIBLE";
            // string.Equals here is an ordinal, case-sensitive comparison, so only the exact text
            // "INVISIBLE" hides a payment.
            if (!payment.ViewMode.Equals(invisiblePaymentViewMode))
            {
                return;
            }

            terminalSettings.InvisiblePayments.Add(payment.PaymentTypeId);
        }
    }
}
