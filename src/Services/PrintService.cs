using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Printing;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Pipeline stage that prints grill slips on special grill terminals and pick lists on EXPO
    /// pick-list terminals the order is routed to, on the dish printer of the terminal's printing
    /// section.
    /// </summary>
    internal sealed class PrintService : IPrintService
    {
        private readonly IPluginLogger _logger;
        private readonly IPluginContextService _pluginContextService;
        private readonly IExternalDataManager _externalDataManager;
        private readonly ISpecGrillDataProvider _specGrillDataProvider;
        private readonly IPrintDocumentGenerator _printDocumentGenerator;
        private readonly IHashService _hashService;
        private readonly IOrderItemSlipRepository _orderItemSlipRepository;
        private readonly IComboTagService _comboTagService;
        private readonly PluginSettings _pluginSettings;
        private readonly TimeProvider _timeProvider;
        private readonly PrinterServiceCache _printerServiceCache;

        private readonly IGaugeMetric _printTimeAverage;

        /// <summary>
        /// The print stage handles one event at a time, so the running average needs no lock.
        /// </summary>
        private long _printCount;
        private double _printTimeTotalMs;

        public PrintService(
            IPluginLogger logger,
            IPluginContextService pluginContextService,
            IExternalDataManager externalDataManager,
            ISpecGrillDataProvider specGrillDataProvider,
            IPrintDocumentGenerator printDocumentGenerator,
            IHashService hashService,
            IOrderItemSlipRepository orderItemSlipRepository,
            IComboTagService comboTagService,
            IMetricProvider metricProvider,
            IConfigurationManager configurationManager,
            PluginSettings pluginSettings,
            TimeProvider timeProvider)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
            CheckThat.IsNotNull(externalDataManager, nameof(externalDataManager));
            CheckThat.IsNotNull(specGrillDataProvider, nameof(specGrillDataProvider));
            CheckThat.IsNotNull(printDocumentGenerator, nameof(printDocumentGenerator));
            CheckThat.IsNotNull(hashService, nameof(hashService));
            CheckThat.IsNotNull(orderItemSlipRepository, nameof(orderItemSlipRepository));
            CheckThat.IsNotNull(comboTagService, nameof(comboTagService));
            CheckThat.IsNotNull(metricProvider, nameof(metricProvider));
            CheckThat.IsNotNull(configurationManager, nameof(configurationManager));
            CheckThat.IsNotNull(pluginSettings, nameof(pluginSettings));
            CheckThat.IsNotNull(timeProvider, nameof(timeProvider));

            _logger = logger;
            _pluginContextService = pluginContextService;
            _externalDataManager = externalDataManager;
            _specGrillDataProvider = specGrillDataProvider;
            _printDocumentGenerator = printDocumentGenerator;
            _hashService = hashService;
            _orderItemSlipRepository = orderItemSlipRepository;
            _comboTagService = comboTagService;
            _pluginSettings = pluginSettings;
            _timeProvider = timeProvider;

            _printTimeAverage = metricProvider.GetGauge(BusinessMetricName.PrintTimeAverageMs);

            _printerServiceCache = new PrinterServiceCache(pluginContextService, configurationManager.GetConfiguration());
            configurationManager.ConfigurationChanged += OnConfigurationChanged;
        }

        /// <inheritdoc />
        public void PrintOrder(
            EventContext eventContext,
            BumpContext bumpContext,
            OrderContext orderContext,
            QueueContext queueContext,
            TerminalRoutingContext routingContext)
        {
            var logPrefix = GetLogPrefix(eventContext);

            // The documents exist only as receipt templates, so without them nothing is printed.
            if (!_pluginSettings.UseReceiptTemplate)
            {
                _logger.Information($"{logPrefix} Receipt templates are turned off. Skip printing.");
                return;
            }

            // One snapshot for the whole event, so a configuration update meanwhile cannot mix
            // tables of two configurations.
            var printerCache = new PrinterServiceCacheSnapshot(_printerServiceCache);

            foreach (var terminalRouting in routingContext.TerminalsRouting)
            {
                // A failed print is logged and goes no further, so it neither stops printing on
                // the other terminals nor keeps the order's data from being published.
                try
                {
                    if (printerCache.SpecGrillTerminalByCode.TryGetValue(terminalRouting.TerminalCode, out var specGrillTerminal))
                    {
                        PrintSpecGrillSlips(eventContext.KitchenOrder, specGrillTerminal, terminalRouting, queueContext, printerCache, logPrefix);
                    }

                    var pickListTerminal = printerCache.ExpoTerminals.FirstOrDefault(t => t.Code == terminalRouting.TerminalCode);
                    if (pickListTerminal != null)
                    {
                        PrintPickList(eventContext.KitchenOrder, pickListTerminal, terminalRouting, queueContext, printerCache, logPrefix);
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, $"{logPrefix} Got error printing on terminal [{terminalRouting.TerminalCode}].");
                }
            }
        }

        /// <summary>
        /// Prints the grill slips of the product items routed to the terminal. An item whose hash
        /// matches the slip saved for it on the terminal was printed unchanged and is skipped.
        /// </summary>
        private void PrintSpecGrillSlips(
            IKitchenOrder kitchenOrder,
            Terminal terminal,
            TerminalRoutingInfo terminalRouting,
            QueueContext queueContext,
            PrinterServiceCacheSnapshot printerCache,
            string logPrefix)
        {
            var printer = GetPrinter(terminal, printerCache);
            if (printer == null)
            {
                _logger.Warning($"{logPrefix} No dish printer for terminal [{terminal.Code}]. Skip grill slips.");
                return;
            }

            var lineName = GetQueueName(GetTerminalQueue(terminal, queueContext, printerCache), printerCache);
            var cashName = "КТ#" + _externalDataManager.GetCashRegisterNumber(kitchenOrder);

            foreach (var itemRouting in terminalRouting.OrderItemsRouting)
            {
                // Separate modifiers are routed as items too; slips are printed for product items.
                var item = kitchenOrder.Items.OfType<IKitchenOrderProductItem>().FirstOrDefault(i => i.Id == itemRouting.ItemId);
                if (item == null)
                {
                    continue;
                }

                var itemHash = _hashService.GetItemHash(item);
                if (_orderItemSlipRepository.Get(item.Id, terminalRouting.TerminalCode)?.ItemHash == itemHash)
                {
                    _logger.Information($"{logPrefix} Item [{item.Id}] was already printed on terminal [{terminalRouting.TerminalCode}]. Skip item.");
                    continue;
                }

                // Each copy is one dish, so an item of 2 dishes prints each of its slips twice.
                var documents = _specGrillDataProvider
                    .GetData(kitchenOrder, printerCache.SmartGrillTag, printerCache.PrintSpecGrillTag, cashName, lineName, terminal, item.Id)
                    .Select(data => new DocumentToPrint
                    {
                        ItemId = item.Id,
                        DocumentString = _printDocumentGenerator.GenerateSpecGrillDocument(data),
                        PrintCount = (int)item.Amount
                    })
                    .ToList();

                foreach (var document in documents)
                {
                    _logger.Information($"{logPrefix} Print grill slip for item [{document.ItemId}] on terminal [{terminalRouting.TerminalCode}], copies [{document.PrintCount}].{Environment.NewLine}{document.DocumentString}");

                    for (var copy = 0; copy < document.PrintCount; copy++)
                    {
                        Print(printer, document.DocumentString);
                    }
                }

                // The slip is saved once all of the item's documents are printed; an item that
                // printed nothing gets none.
                if (documents.Count > 0)
                {
                    _orderItemSlipRepository.Upsert(new OrderItemSlip
                    {
                        OrderItemId = item.Id,
                        TerminalCode = terminalRouting.TerminalCode,
                        ItemHash = itemHash
                    });
                }
            }
        }

        /// <summary>
        /// Prints the pick list of the whole order once any of the product items it lists (those
        /// not deleted) is not yet printed unchanged on the terminal, and saves a slip for each
        /// such item.
        /// </summary>
        private void PrintPickList(
            IKitchenOrder kitchenOrder,
            Terminal terminal,
            TerminalRoutingInfo terminalRouting,
            QueueContext queueContext,
            PrinterServiceCacheSnapshot printerCache,
            string logPrefix)
        {
            var itemsToPrint = kitchenOrder.Items
                .OfType<IKitchenOrderProductItem>()
                .Where(i => !i.Deleted)
                .Select(i => new OrderItemSlip
                {
                    OrderItemId = i.Id,
                    TerminalCode = terminalRouting.TerminalCode,
                    ItemHash = _hashService.GetItemHash(i)
                })
                .Where(s => _orderItemSlipRepository.Get(s.OrderItemId, s.TerminalCode)?.ItemHash != s.ItemHash)
                .ToList();

            if (itemsToPrint.Count == 0)
            {
                _logger.Information($"{logPrefix} No new or changed items for the pick list on terminal [{terminalRouting.TerminalCode}]. Skip pick list.");
                return;
            }

            var printer = GetPrinter(terminal, printerCache);
            if (printer == null)
            {
                _logger.Warning($"{logPrefix} No dish printer for terminal [{terminal.Code}]. Skip pick list.");
                return;
            }

            var queue = GetTerminalQueue(terminal, queueContext, printerCache);
            var comboTags = new Dictionary<Guid, string>();
            foreach (var item in kitchenOrder.Items)
            {
                var comboTag = _comboTagService.TryGetComboTag(item.Id);
                if (comboTag != null)
                {
                    comboTags[item.Id] = comboTag;
                }
            }

            var document = _printDocumentGenerator.GeneratePickListDocument(
                kitchenOrder,
                printerCache.SmartGrillTag,
                GetQueueName(queue, printerCache),
                queue?.PersonalQueueTypeCode,
                comboTags);

            _logger.Information($"{logPrefix} Print pick list on terminal [{terminalRouting.TerminalCode}].{Environment.NewLine}{document}");
            Print(printer, document);

            foreach (var slip in itemsToPrint)
            {
                _orderItemSlipRepository.Upsert(slip);
            }
        }

        /// <summary>
        /// Prints one document and adds its time to the average print time.
        /// </summary>
        private void Print(IPrinterQueueRef printer, string document)
        {
            var startTime = _timeProvider.GetTimestamp();
            _pluginContextService.Print(printer, new Document { Markup = XElement.Parse(document) });

            _printCount++;
            _printTimeTotalMs += _timeProvider.GetElapsedTime(startTime).TotalMilliseconds;
            _printTimeAverage?.SetValue(_printTimeTotalMs / _printCount);
        }

        /// <summary>
        /// The dish printer of the terminal's printing section. A section the cache does not know
        /// may have been added after the cache was built, so it is asked of the host.
        /// </summary>
        private IPrinterQueueRef GetPrinter(Terminal terminal, PrinterServiceCacheSnapshot printerCache)
        {
            if (!printerCache.SectionByTerminalId.TryGetValue(terminal.Id, out var section) && terminal.PrintingSection.HasValue)
            {
                section = _pluginContextService.GetRestaurantSectionById(terminal.PrintingSection.Value);
            }

            return _pluginContextService.TryGetDishPrinter(section);
        }

        /// <summary>
        /// The order's queue shown first on the terminal, or null when the order is not in it.
        /// </summary>
        private static QueueByQueueType GetTerminalQueue(Terminal terminal, QueueContext queueContext, PrinterServiceCacheSnapshot printerCache)
        {
            if (!printerCache.QueueCodeByTerminal.TryGetValue(terminal, out var queueCode))
            {
                return null;
            }

            return queueContext.QueuesByQueueTypes.FirstOrDefault(q => q.QueueData.Queue.Code == queueCode);
        }

        /// <summary>
        /// The configured name of the queue, printed as the line name.
        /// </summary>
        private static string GetQueueName(QueueByQueueType queue, PrinterServiceCacheSnapshot printerCache)
        {
            if (queue == null || !printerCache.QueueGroupByCode.TryGetValue(queue.QueueData.QueueGroupCode, out var queueGroup))
            {
                return null;
            }

            return queueGroup.Queues?.FirstOrDefault(q => q.Code == queue.QueueData.Queue.Code)?.Name;
        }

        private void OnConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            _printerServiceCache.UpdateSettings(e.Configuration);
        }

        private static string GetLogPrefix(EventContext eventContext)
        {
            return $"[{eventContext.CorrelationId}][{nameof(PrintService)}][{eventContext.KitchenOrder.Id}]";
        }
    }
}
