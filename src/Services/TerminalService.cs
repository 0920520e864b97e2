/*
 * Handles JSON requests that read terminal settings, list terminals, fetch a terminal's order
 * history, and switch terminals on or off, either singly or in a batch. Each string endpoint
 * parses its payload, calls a typed overload and serializes the result. A status change walks the
 * terminal–queue graph held in a locked snapshot of the plugin configuration. It pushes each
 * affected terminal to the web client, then writes the new flags back through the configuration
 * manager. The snapshot is rebuilt whenever the manager raises its change event. Batch changes run
 * on a background task behind a single in-progress flag, with the original states saved to a file
 * for rollback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.History;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Requests;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Responses;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    internal sealed class TerminalService : ITerminalService
    {
        /// <summary>
        /// Name of the file, inside the plugin data storage directory, that holds terminal states
        /// saved before a batch run. While it exists, a batch run has not finished its cleanup.
        /// </summary>
        private const string SetBatchTerminalOriginalStatusesFileName = "SetBatchTerminalStatus_OriginalStatuses.json";
        
        private readonly string _setBatchTerminalOriginalStatusesFilePath;
        private readonly IPluginLogger _logger;
        private readonly IConfigurationManager _configurationManager;
        private readonly IBraratroWebClient _braratroWebClient;
        private readonly IHistoryManager _historyManager;
        private readonly IRoutingRepository _routingRepository;
        private readonly IPluginContextService _pluginContextService;
        /// <summary>
        /// Work items are event/bump pairs; batch rebalancing enqueues events with a null bump.
        /// </summary>
        private readonly IEventQueueManager<(EventContext Event, BumpContext Bump)> _eventQueueManager;
        private readonly IExternalDataManager _externalDataManager;
        /// <summary>
        /// Local read-only view of terminals and queues that every lookup in this class goes
        /// through, kept current by the configuration change event.
        /// </summary>
        private readonly TerminalServiceConfiguration _config;
        /// <summary>
        /// Per-terminal-code semaphores that serialize single status changes, including the ones a
        /// batch run issues.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _terminalUpdateQueue;
        /// <summary>
        /// Batch gate: 0 means idle and 1 means a batch is running. It is only touched through
        /// Interlocked.
        /// </summary>
        private int _setBatchTerminalStatusInProgress;

        public TerminalService(
            IPluginLogger logger,
            IConfigurationManager configurationManager,
            IBraratroWebClient braratroWebClient,
            IHistoryManager historyManager,
            IRoutingRepository routingRepository,
            IPluginContextService pluginContextService,
            IEventQueueManager<(EventContext Event, BumpContext Bump)> eventQueueManager,
            IExternalDataManager externalDataManager)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(configurationManager, nameof(configurationManager));
            CheckThat.IsNotNull(braratroWebClient, nameof(braratroWebClient));
            CheckThat.IsNotNull(historyManager, nameof(historyManager));
            CheckThat.IsNotNull(routingRepository, nameof(routingRepository));
            CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
            CheckThat.IsNotNull(eventQueueManager, nameof(eventQueueManager));
            CheckThat.IsNotNull(externalDataManager, nameof(externalDataManager));

            _logger = logger;
            _configurationManager = configurationManager;
            _braratroWebClient = braratroWebClient;
            _historyManager = historyManager;
            _routingRepository = routingRepository;
            _pluginContextService = pluginContextService;
            _eventQueueManager = eventQueueManager;
            _externalDataManager = externalDataManager;
            _terminalUpdateQueue = new ConcurrentDictionary<string, SemaphoreSlim>();
            // The snapshot is filled before subscribing, so lookups work from construction on.
            // Later changes replace it through the handler.
            _config = new TerminalServiceConfiguration();
            _config.UpdateConfig(_configurationManager.GetConfiguration());
            _configurationManager.ConfigurationChanged += _config.OnConfigurationChanged;

            // The path is resolved once. Every batch run and every emergency restore uses the same
            // single file.
            var pluginDataDirectoryPath = _pluginContextService.GetDataStorageDirectoryPath();
            _setBatchTerminalOriginalStatusesFilePath = Path.Combine(pluginDataDirectoryPath, SetBatchTerminalOriginalStatusesFileName);
        }

        /// <summary>
        /// Unsubscribes before disposing the snapshot so no later change event reaches a disposed
        /// lock, then disposes every per-terminal semaphore.
        /// </summary>
        public void Dispose()
        {
            _configurationManager.ConfigurationChanged -= _config.OnConfigurationChanged;
            _config?.Dispose();
            
            foreach (var queue in _terminalUpdateQueue)
            {
                queue.Value.Dispose();
            }
            
            _terminalUpdateQueue.Clear();
        }

        /*
        * Единый интерфейс запроса для эндпоинтов
        */

        public string GetTerminalStatus((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context)
        {
            // The string endpoints share one shape: log the caller, parse, and return an empty
            // string with no error JSON when parsing fails. Otherwise they call the typed overload
            // and serialize its result.
            _logger.Information($"Get terminal status request recieved: plugin [{context.Plugin}], " +
                                $"plugin module id [{context.PluginModuleId}], " +
                                $"terminal id [{context.TerminalId}].");

            var request = ParseRequest<TerminalStatusRequest>(context.PayloadJson);

            if (request is null)
            {
                return string.Empty;
            }

            _logger.Information($"Requested terminal code [{request.Code}]");

            var response = GetTerminalStatus(request);

            // Only successful lookups log the active flag. A not-found response is still
            // serialized and returned to the caller.
            if (!response.Error)
            {
                _logger.Information($"Is terminal active: {response.IsActive}");
            }

            return SerializeResponse(response);
        }

        /// <summary>
        /// Looks up the terminal in the snapshot and copies its display settings into the response.
        /// An unknown or null code gives Error = true with a not-found message, and all other
        /// fields keep their defaults.
        /// </summary>
        public TerminalStatusResponse GetTerminalStatus(TerminalStatusRequest request)
        {
            var terminal = _config.GetTerminal(request.Code);

            if (terminal is null)
            {
                var notFoundResponse = new TerminalStatusResponse();
                SetTerminalNotFoundResponse(notFoundResponse, request.Code);
                return notFoundResponse;
            }

            return new TerminalStatusResponse
            {
                Error = false,
                Message = null,
                Id = terminal.Id,
                Code = terminal.Code,
                Name = terminal.Name,
                IsActive = terminal.IsActive,
                ShowOrderSource = terminal.ShowOrderSource,
                OrderSourceToShow = terminal.OrderSourceToShow,
                ShowOrderType = terminal.ShowOrderType,
                ShowOrderSection = terminal.ShowOrderSection,
                ShowOrderItemPackingType = terminal.ShowOrderItemPackingType,
                ShowQueueCode = terminal.ShowQueueCode,
                ShowNonRevenuePayments = terminal.ShowNonRevenuePayments,
                ShowCancelledOrders = terminal.ShowCancelledOrders,
                TerminalMode = terminal.TerminalMode,
                BumpAllMultiOrders = terminal.BumpAllMultiOrders,
                ShowTagForDishesInTheCombo = terminal.ShowTagForDishesInTheCombo,
                ShowEmptyOrders = terminal.ShowEmptyOrders
            };
        }

        public string ChangeTerminalStatus((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context)
        {
            _logger.Information($"Change terminal status request recieved: plugin [{context.Plugin}], " +
                                $"plugin module id [{context.PluginModuleId}], " +
                                $"terminal id [{context.TerminalId}].");

            var request = ParseRequest<SetTerminalStatusRequest>(context.PayloadJson);

            if (request is null)
            {
                return string.Empty;
            }

            _logger.Information($"Requested terminal code [{request.TerminalCode}]");

            // Goes through the semaphore-guarded overload, so this request waits behind any change
            // to the same code, including changes issued by a running batch.
            var status = ChangeTerminalStatus(request);

            if (!status.Error)
            {
                _logger.Information($"Is terminal active: {status.IsActive}");
            }

            return SerializeResponse(status);
        }

        /// <summary>
        /// Public entry for a single change, also used by ProcessTerminalStatusChanges for both
        /// batch runs and rollbacks. Single and batch changes to one code are therefore serialized
        /// against each other.
        /// </summary>
        public SetTerminalStatusResponse ChangeTerminalStatus(SetTerminalStatusRequest request)
        {
            // One semaphore per terminal code, created on first use and never removed until
            // Dispose. The key is exact-case even though the config lookup below is
            // case-insensitive. GetOrAdd may build a spare semaphore that loses the race and is
            // never disposed. A request without a code waits on the empty key and is answered as
            // not found.
            var queue = _terminalUpdateQueue.GetOrAdd(request.TerminalCode ?? string.Empty, new SemaphoreSlim(1, 1));

            // Waits at most 5 seconds, then answers with an error instead of queueing behind a
            // slow braratroWeb call.
            if (!queue.Wait(TimeSpan.FromSeconds(5)))
            {
                // The busy response carries only the error flag and message, with no terminal id,
                // code, name or state.
                return new SetTerminalStatusResponse
                {
                    Error = true,
                    Message = "Другой запрос на смену статуса указанного терминала уже находится в процессе обработки."
                };
            }

            try
            {
                // Release sits in finally, so an exception from the change, such as a failed
                // configuration update, does not leave the code locked for later requests.
                return ChangeTerminalStatusInternal(request);
            }
            finally
            {
                queue.Release();
            }
        }

        public string GetTerminalOrdersHistory((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context)
        {
            _logger.Information($"Terminal's last orders request received: plugin [{context.Plugin}], " +
                                $"plugin module id [{context.PluginModuleId}], " +
                                $"terminal id [{context.TerminalId}].");

            var request = ParseRequest<GetTerminalOrdersHistoryRequest>(context.PayloadJson);

            if (request is null)
            {
                return string.Empty;
            }

            _logger.Information($"Requested terminal code [{request.TerminalCode}]");

            var response = GetTerminalOrdersHistory(request);

            if (!response.Error)
            {
                _logger.Information($"Return history of [{response.OrdersHistory?.Count ?? 0}] last orders.");
            }

            return SerializeResponse(response);
        }

        /// <summary>
        /// The terminal must exist in the snapshot. History is then fetched by the code exactly as
        /// sent, and Count is passed through with no range check here.
        /// </summary>
        public GetTerminalOrdersHistoryResponse GetTerminalOrdersHistory(GetTerminalOrdersHistoryRequest request)
        {
            var terminal = _config.GetTerminal(request.TerminalCode);

            if (terminal is null)
            {
                var notFoundResponse = new GetTerminalOrdersHistoryResponse();
                SetTerminalNotFoundResponse(notFoundResponse, request.TerminalCode);
                return notFoundResponse;
            }

            var orders = _historyManager.GetTerminalHistory(request.TerminalCode, request.Count);

            return new GetTerminalOrdersHistoryResponse
            {
                Error = false,
                Message = null,
                OrdersHistory = orders
            };
        }

        /// <summary>
        /// Ignores the payload entirely. It lists code, name and active flag of every terminal in
        /// the snapshot, in dictionary enumeration order.
        /// </summary>
        public string GetTerminals((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context)
        {
            _logger.Information($"Get terminals request received: plugin [{context.Plugin}], " +
                                $"plugin module id [{context.PluginModuleId}], " +
                                $"terminal id [{context.TerminalId}].");

            var terminals = _config.GetTerminals();

            return SerializeResponse(new GetTerminalsResponse
            {
                Terminals = terminals
                    .Select(t => new GetTerminalInstanceResponse
                    {
                        IsActive = t.IsActive,
                        Code = t.Code,
                        Name = t.Name
                    }).ToList()
            });
        }

        /// <summary>
        /// Validates synchronously and answers at once, while the switching itself runs on a
        /// background task. A Success response therefore only means the batch was accepted; the
        /// outcome arrives later through SendBatchTerminalStatusChangeNotification.
        /// </summary>
        public string SetBatchTerminalStatus((string PayloadJson, string Plugin, int PluginModuleId, Guid TerminalId) context)
        {
            _logger.Information($"Batch terminal status request received: plugin [{context.Plugin}], " +
                                $"plugin module id [{context.PluginModuleId}], " +
                                $"terminal id [{context.TerminalId}]{Environment.NewLine}{context.PayloadJson}.");

            // Checks run in this order, each returning a Fail response: blank payload, malformed
            // JSON, missing or empty DisableTerminals, missing or empty EnableTerminals, unknown
            // terminal code, and finally a batch already running.
            if (string.IsNullOrWhiteSpace(context.PayloadJson))
            {
                _logger.Warning("Provided request is null or whitespace.");
                var failWithStatusOnEmptyPayloadJsonResponse = SetBatchTerminalStatusResponse
                    .Fail("Запрос был null либо пуст", "Provided request is null or whitespace.");
                return SerializeResponse(failWithStatusOnEmptyPayloadJsonResponse);
            }

            SetBatchTerminalStatusRequest request;
            try
            {
                // Any deserialize error is reported with its message. A payload of "null"
                // deserializes without throwing and gives a null request, which the check below
                // answers as a missing list.
                request = JsonConvert.DeserializeObject<SetBatchTerminalStatusRequest>(context.PayloadJson);
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Can not deserialize provided request into [{typeof(SetBatchTerminalStatusRequest)}] {context.PayloadJson}");
                var failWithDeserializationErrorResponse = SetBatchTerminalStatusResponse
                    .Fail("Ошибка десериализации запроса.", e.Message);
                return SerializeResponse(failWithDeserializationErrorResponse);
            }

            if (request?.DisableTerminals == null || request.DisableTerminals.Count == 0)
            {
                _logger.Warning("DisableTerminals field is null or empty.");
                var failWithEmptyDisableResponse = SetBatchTerminalStatusResponse
                    .Fail(
                        "Пустой/отсутствующий список терминалов для выключения.",
                        "DisableTerminals field is null or empty.");
                return SerializeResponse(failWithEmptyDisableResponse);
            }

            // Both lists must be non-empty, so a request that only enables or only disables
            // terminals is rejected.
            if (request.EnableTerminals == null || request.EnableTerminals.Count == 0)
            {
                _logger.Warning("EnableTerminals field is null or empty.");
                var failWithEmptyEnableResponse = SetBatchTerminalStatusResponse
                    .Fail(
                        "Пустой/отсутствующий список терминалов для включения.",
                        "EnableTerminals field is null or empty.");
                return SerializeResponse(failWithEmptyEnableResponse);
            }

            // Records the current state of every listed terminal for rollback; a code found in
            // both lists is stored once. The first unknown code aborts the whole request before
            // anything changes. For example, Disable [A, X] with X unknown fails naming X, and A
            // keeps its state.
            var originalTerminalStatuses = new Dictionary<string, bool>();
            var terminalsToProcess = request
                .DisableTerminals
                .Concat(request.EnableTerminals);

            foreach (var terminalCode in terminalsToProcess)
            {
                var terminal = _config.GetTerminal(terminalCode);
                if (terminal is null)
                {
                    var notFoundMessage = $"Terminal with code [{terminalCode}] is not found.";
                    _logger.Warning(notFoundMessage);
                    var failWithNotFoundCodeResponse = SetBatchTerminalStatusResponse
                        .Fail(
                            $"Терминал с заданным кодом [{terminalCode}] не существует.",
                            notFoundMessage);
                    return SerializeResponse(failWithNotFoundCodeResponse);
                }

                originalTerminalStatuses[terminalCode] = terminal.IsActive;
            }

            // Atomically changes the flag from 0 to 1. Only the caller that saw 0 proceeds, and
            // the background task sets it back to 0 when done. The validation above also runs for
            // requests that are then turned away as busy.
            if (Interlocked.CompareExchange(ref _setBatchTerminalStatusInProgress, 1, 0) != 0)
            {
                _logger.Warning($"SetBatchTerminalStatus request has already been registered in the system.");
                var failWithAlreadyRegisteredResponse = SetBatchTerminalStatusResponse.Fail(
                    "Запрос на изменение статуса DT Runner находится на обработке. Ожидайте окончания выполнения запроса.",
                    "SetBatchTerminalStatus request has already been registered in the system.");
                return SerializeResponse(failWithAlreadyRegisteredResponse);
            }

            // The task is neither awaited nor stored. Its completion shows only through the flag
            // reset and the notification it sends.
            Task.Run(() => SetBatchTerminalStatusInternal(request, originalTerminalStatuses));

            var successResponse = SetBatchTerminalStatusResponse.Success();
            return SerializeResponse(successResponse);
        }

        /// <summary>
        /// Restores terminal states saved by a batch run that never reached its cleanup, then
        /// deletes the file. With no file it does nothing. A file that fails to parse is logged and
        /// left in place, and if restoring throws, the file is not deleted.
        /// </summary>
        public void EmergencySetBatchTerminalStatus()
        {
            if (!File.Exists(_setBatchTerminalOriginalStatusesFilePath))
            {
                return;
            }

            var processedTerminalsFileContent = File.ReadAllText(_setBatchTerminalOriginalStatusesFilePath);

            IReadOnlyDictionary<string, bool> originalTerminalStatuses;
            try
            {
                originalTerminalStatuses = JsonConvert.DeserializeObject<Dictionary<string, bool>>(processedTerminalsFileContent);
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Can not deserialize provided request into [{typeof(Dictionary<string, bool>)}] {processedTerminalsFileContent}");
                return;
            }

            // Uses the normal change path, so only terminals whose current state differs from the
            // saved one are switched, each with its own cascade.
            ProcessTerminalStatusChanges(originalTerminalStatuses);
            File.Delete(_setBatchTerminalOriginalStatusesFilePath);
        }

        private void SetBatchTerminalStatusInternal(
            SetBatchTerminalStatusRequest request,
            IReadOnlyDictionary<string, bool> originalTerminalStatuses)
        {
            try
            {
                // Set only when an exception escapes the run. Per-terminal errors reported in
                // responses do not trigger a rollback.
                var isEmergencyCleanupRequired = false;
                try
                {
                    // The saved states go to disk before any terminal is touched. If the process
                    // dies mid-batch, EmergencySetBatchTerminalStatus can restore them from this
                    // file. The file is deleted once the run, or the rollback after it threw,
                    // completes.
                    File.WriteAllText(_setBatchTerminalOriginalStatusesFilePath, SerializeResponse(originalTerminalStatuses));
                    // Builds the target map with disable entries first and enable entries after,
                    // so a code in both lists ends up enabled. For example, Disable [A, B] and
                    // Enable [B, C] give {A: false, B: true, C: true}.
                    var requiredChanges = new Dictionary<string, bool>();
                    foreach (var disableTerminal in request.DisableTerminals)
                    {
                        requiredChanges[disableTerminal] = false;
                    }

                    foreach (var enableTerminal in request.EnableTerminals)
                    {
                        requiredChanges[enableTerminal] = true;
                    }

                    // Only terminals whose state differs are switched. A cascade from an earlier
                    // entry can already bring a later one to its target, in which case that
                    // terminal is skipped and left out of the returned list.
                    var changeTerminalStatusResponses = ProcessTerminalStatusChanges(requiredChanges);

                    // Runs only after every switch has been attempted. It takes the kitchen order
                    // ids the routing repository returns for the disabled terminal codes.
                    if (request.IsRebalanceRequired)
                    {
                        var kitchenOrderIds = _routingRepository.GetKitchenOrderIdsByTerminalCodes(request.DisableTerminals);

                        if (kitchenOrderIds.Length == 0)
                        {
                            _logger.Warning("No kitchen orders found for rebalancing.");
                        }
                        else
                        {
                            _logger.Information($"Rebalancing kitchen orders ({kitchenOrderIds.Length}): {string.Join(", ", kitchenOrderIds)}");
                            foreach (var kitchenOrderId in kitchenOrderIds)
                            {
                                // Orders no longer known to the plugin context are skipped with a
                                // warning instead of failing the batch.
                                var kitchenOrder = _pluginContextService.TryGetKitchenOrderById(kitchenOrderId);
                                if (kitchenOrder is null)
                                {
                                    _logger.Warning($"Cannot rebalance kitchen order with id \"{kitchenOrderId}\" after disabling. Kitchen order is not found.");
                                    continue;
                                }

                                // Each order gets a new event with a fresh id and no bump. The
                                // event queue handles it later, outside this method.
                                var eventContext = new EventContext(
                                    Guid.NewGuid(),
                                    kitchenOrder,
                                    null,
                                    null,
                                    null,
                                    true);

                                _eventQueueManager.Enqueue((eventContext, Bump: null));
                            }
                        }
                    }

                    // Mirrors only the responses from ProcessTerminalStatusChanges, so terminals
                    // already in their target state are absent from this list.
                    var terminalResponses = new List<SetBatchTerminalStatusTerminalResponse>();
                    foreach (var terminalResponse in changeTerminalStatusResponses)
                    {
                        terminalResponses.Add(new SetBatchTerminalStatusTerminalResponse
                        {
                            Code = terminalResponse.TerminalCode,
                            IsActive = terminalResponse.IsActive,
                        });
                    }

                    SetBatchTerminalStatusResponse response;
                    // Any per-terminal error, such as a not-found code or a semaphore timeout,
                    // turns the notification into Fail while still listing every per-terminal
                    // result. This path does not roll back.
                    if (changeTerminalStatusResponses.Any(r => r.Error))
                    {
                        response = SetBatchTerminalStatusResponse.Fail(
                            "Ошибка обработки запроса смены статуса DT Runner. Не удалось установить статус для терминалов.",
                            "One or more terminals failed to change status." + Environment.NewLine + string.Join(Environment.NewLine,
                                changeTerminalStatusResponses
                                    .Where(s => s.Error)
                                    .Select(s => s.TerminalCode + ": " + s.Message)),
                                terminalResponses);
                    }
                    else
                    {
                        response = SetBatchTerminalStatusResponse.Success(terminalResponses);
                    }

                    _externalDataManager.SendBatchTerminalStatusChangeNotification(SerializeResponse(response));
                }
                catch (Exception e)
                {
                    // The failure is notified before the rollback starts, so listeners learn of it
                    // even if the rollback takes long or fails.
                    _logger.Error(e, "Can not set batch terminal status for request");
                    var failOnSetBatchStatusEmitResponse =
                        SetBatchTerminalStatusResponse.Fail("Ошибка обработки запроса смены статуса DT Runner", e.Message);

                    _externalDataManager.SendBatchTerminalStatusChangeNotification(
                        SerializeResponse(failOnSetBatchStatusEmitResponse));
                    isEmergencyCleanupRequired = true;
                }

                // Rollback sends every saved state back through ProcessTerminalStatusChanges.
                // Terminals the failed run never reached already match their saved state and are
                // skipped.
                if (isEmergencyCleanupRequired)
                {
                    ProcessTerminalStatusChanges(originalTerminalStatuses);
                    File.Delete(_setBatchTerminalOriginalStatusesFilePath);
                }
                else
                {
                    File.Delete(_setBatchTerminalOriginalStatusesFilePath);
                }
            }
            finally
            {
                // Reset in finally, so the gate reopens even if the rollback or the file deletion
                // throws.
                Interlocked.Exchange(ref _setBatchTerminalStatusInProgress, 0);
            }
        }

        /// <summary>
        /// Returns one response for each terminal that was not found or whose state differed and
        /// was switched; terminals already at the required value add nothing. Errors are logged and
        /// do not stop the loop.
        /// </summary>
        private IReadOnlyList<SetTerminalStatusResponse> ProcessTerminalStatusChanges(
            IReadOnlyDictionary<string, bool> terminalStatuses)
        {
            var responses = new List<SetTerminalStatusResponse>();
            foreach (var requiredTerminalStatus in terminalStatuses)
            {
                var terminal = _config.GetTerminal(requiredTerminalStatus.Key);
                if (terminal is null)
                {
                    var notFoundResponse = new SetTerminalStatusResponse();
                    SetTerminalNotFoundResponse(notFoundResponse, requiredTerminalStatus.Key);
                    responses.Add(notFoundResponse);
                    continue;
                }

                if (terminal.IsActive != requiredTerminalStatus.Value)
                {
                    var request = new SetTerminalStatusRequest {
                        TerminalCode = requiredTerminalStatus.Key,
                        IsActive = requiredTerminalStatus.Value
                    };
                    var response = ChangeTerminalStatus(request);

                    if (response.Error)
                    {
                        _logger.Error(response.Message);
                    }
                    else
                    {
                        _logger.Information($"Set terminal {requiredTerminalStatus.Key} IsActive = {requiredTerminalStatus.Value}");
                    }

                    responses.Add(response);
                }
            }

            return responses;
        }

        /*
        * Внутренние методы
        */

        private SetTerminalStatusResponse ChangeTerminalStatusInternal(SetTerminalStatusRequest request)
        {
            // Runs under the caller's per-code semaphore. The response starts from the snapshot's
            // current values. When nothing needs to change, it returns Error = false with an
            // informational message.
            var terminal = _config.GetTerminal(request.TerminalCode);

            if (terminal is null)
            {
                var notFoundResponse = new SetTerminalStatusResponse();
                SetTerminalNotFoundResponse(notFoundResponse, request.TerminalCode);
                return notFoundResponse;
            }

            var response = new SetTerminalStatusResponse
            {
                TerminalId = terminal.Id,
                TerminalCode = terminal.Code,
                TerminalName = terminal.Name,
                IsActive = terminal.IsActive,
                Error = false,
                Message = null
            };

            if (terminal.IsActive == request.IsActive)
            {
                response.Message = "Терминал уже находится в запрашиваемом состоянии.";
                return response;
            }

            // The sets collect every terminal and queue the change spreads to, starting from the
            // requested terminal. Their capacities are preset from the snapshot counts.
            var affectedTerminals = new HashSet<string>(_config.TerminalsCount);
            var affectedQueues = new HashSet<int>(_config.QueuesCount);

            SwitchTerminalStatus(terminal, request.IsActive, affectedTerminals, affectedQueues);

            _logger.Information($"ChangeTerminalStatus: request TerminalCode={request.TerminalCode}, IsActive={request.IsActive}. AffectedTerminals=[{string.Join(", ", affectedTerminals)}], AffectedQueues=[{string.Join(", ", affectedQueues)}]");

            // Flags are written onto the configuration object returned here, and it is saved with
            // Update only if at least one flag was set.
            var pluginConfiguration = _configurationManager.GetConfiguration();

            var braratroWebTerminalErrors = new List<string>();
            var isConfigurationChanged = false;
            // Terminals with blank codes are dropped, and on duplicate codes (ignoring case) the
            // first one wins. A code changed in braratroWeb but missing from this map is sent to
            // braratroWeb yet never saved locally.
            var terminalsByCode = pluginConfiguration.Terminals
                .Where(t => !string.IsNullOrWhiteSpace(t.Code))
                .GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Queues are matched by their integer code. When groups repeat a code, the first queue
            // wins.
            var queuesByCode = pluginConfiguration.QueueGroups
                .SelectMany(g => g.Queues)
                .GroupBy(q => q.Code)
                .ToDictionary(g => g.Key, g => g.First());

            // Each affected terminal is pushed to braratroWeb on its own. A failure is collected and
            // does not stop the others, and the local flag is set only for terminals whose web
            // call succeeded.
            foreach (var affectedTerminalCode in affectedTerminals)
            {
                try
                {
                    _braratroWebClient.SetTerminalStatus(new SetTerminalStatusWebRequest
                    {
                        TerminalCode = affectedTerminalCode,
                        Status = request.IsActive
                    });

                    if (terminalsByCode.TryGetValue(affectedTerminalCode, out var affectedTermConfig))
                    {
                        affectedTermConfig.IsActive = request.IsActive;
                        isConfigurationChanged = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Cannot change terminal [{affectedTerminalCode}] status in iikoweb.");
                    braratroWebTerminalErrors.Add($"{affectedTerminalCode}: {ex.Message}");
                }
            }

            // Queue flags are set for every affected queue whether or not any web call failed.
            foreach (var affectedQueueCode in affectedQueues)
            {
                if (queuesByCode.TryGetValue(affectedQueueCode, out var queue))
                {
                    queue.IsActive = request.IsActive;
                    isConfigurationChanged = true;
                }
            }

            if (isConfigurationChanged)
            {
                _configurationManager.Update(pluginConfiguration);
            }

            // IsActive reports the requested state even when some web calls failed, so callers
            // must check Error. With three affected terminals and one failed call, two local flags
            // change and the message counts 1 terminal.
            response.IsActive = request.IsActive;
            
            if (braratroWebTerminalErrors.Count > 0)
            {
                response.Error = true;
                response.Message = $"Не удалось изменить статус в braratroWeb для {braratroWebTerminalErrors.Count} терминал(ов): {string.Join("; ", braratroWebTerminalErrors)}";
            }
            
            return response;
        }

        /// <summary>
        /// Depth-first walk together with SwitchQueueStatus. A terminal is added only if it is not
        /// yet in the requested state and not yet visited. Example: disable A, which has
        /// ChangeQueueStatus and shows queues 1 and 2; queue 1 is also shown by B alone, and queue
        /// 2 by C together with queue 3. The result is terminals {A, B} and queues {1, 2}; C keeps
        /// its state because it shows more than one queue.
        /// </summary>
        private void SwitchTerminalStatus(
            Terminal terminal,
            bool isActive,
            HashSet<string> affectedTerminals,
            HashSet<int> affectedQueues)
        {
            if (terminal.IsActive == isActive)
            {
                return;
            }

            // The visited check ends the mutual recursion when a terminal is reached again through
            // one of its own queues.
            if (!affectedTerminals.Add(terminal.Code))
            {
                return;
            }

            // A terminal without an orders predicate shows no queues to switch.
            if (!terminal.ChangeQueueStatus || terminal.OrdersPredicate == null)
            {
                return;
            }

            // Queue codes missing from the snapshot are skipped.
            foreach (var queueCode in terminal.OrdersPredicate.ShowQueueCodes)
            {
                var queue = _config.GetQueue(queueCode);
                if (queue != null)
                {
                    SwitchQueueStatus(queue, isActive, affectedTerminals, affectedQueues);
                }
            }
        }

        /// <summary>
        /// Marks a queue, then recurses into every related terminal that shows only this queue.
        /// Terminals showing several queues keep their state.
        /// </summary>
        private void SwitchQueueStatus(
            Queue queue,
            bool isActive,
            HashSet<string> affectedTerminals,
            HashSet<int> affectedQueues)
        {
            if (queue.IsActive == isActive)
            {
                return;
            }

            if (!affectedQueues.Add(queue.Code))
            {
                return;
            }

            // Null means the snapshot has no entry for this queue code. The set returned is the
            // snapshot's own instance, enumerated here after the read lock is released.
            var queueRelatedTerminalCodes = _config.GetQueueRelatedTerminalCodes(queue.Code);
            if (queueRelatedTerminalCodes is null)
            {
                return;
            }

            foreach (var terminalCode in queueRelatedTerminalCodes)
            {
                var terminal = _config.GetTerminal(terminalCode);
                if (terminal != null && TerminalWorksWithSingleQueue(terminal))
                {
                    SwitchTerminalStatus(terminal, isActive, affectedTerminals, affectedQueues);
                }
            }
        }

        /// <summary>
        /// A terminal without an orders predicate yields a null count, which is not equal to 1, so
        /// the result is false.
        /// </summary>
        private bool TerminalWorksWithSingleQueue(Terminal terminal)
        {
            return terminal.OrdersPredicate?.ShowQueueCodes.Count == 1;
        }

        /*
        * Сериализация/десериализация
        */

        private TRequest ParseRequest<TRequest>(string request)
            where TRequest : class
        {
            // Any exception while parsing is logged without its details and yields null, as does a
            // payload that deserializes to null. The callers answer both cases with an empty
            // string.
            try
            {
                return JsonConvert.DeserializeObject<TRequest>(request);
            }
            catch
            {
                _logger.Error($"Cannot parse provided request into [{typeof(TRequest)}]: {request}");
                return default;
            }
        }

        private string SerializeResponse<TResponse>(TResponse response)
            where TResponse : class
        {
            // A serialization failure returns an empty string instead of throwing. This applies to
            // responses and also to the saved-states dictionary written to disk.
            try
            {
                return JsonConvert.SerializeObject(response);
            }
            catch
            {
                _logger.Error($"Cannot serialize provided response into [{typeof(TResponse)}]: {response}");
                return string.Empty;
            }
        }

        /*
        * Вспомогательные методы формирования ответа
        */

        private static void SetTerminalNotFoundResponse<TResponse>(TResponse response, string terminalCode)
            where TResponse : Response
        {
            // Works for any type derived from Response. Only Error and Message are set; every
            // other field keeps whatever the caller put there.
            response.Error = true;
            response.Message = $"Не найден терминал с кодом {terminalCode}.";
        }

        /*
        * Вспомогательные классы
        */

        private sealed class TerminalServiceConfiguration : IDisposable
        {
            /// <summary>
            /// One lock guards the three maps and both counts. Readers hold it only during the
            /// lookup, and the Terminal, Queue and set objects they get back are the snapshot's
            /// shared instances.
            /// </summary>
            private readonly ReaderWriterLockSlim _configLock;

            /// <summary>
            /// Keyed with the default string comparer, so lookups by code are exact-case.
            /// </summary>
            private Dictionary<string, Terminal> _terminals;
            private Dictionary<int, Queue> _queues;
            /// <summary>
            /// Maps each queue code to the codes of terminals whose predicate lists that queue.
            /// Every known queue has an entry, which may be empty.
            /// </summary>
            private Dictionary<int, HashSet<string>> _queueRelatedTerminalCodes;

            /// <summary>
            /// Used only as capacity hints for the sets built in ChangeTerminalStatusInternal.
            /// </summary>
            public int TerminalsCount { get; private set; }
            public int QueuesCount { get; private set; }

            public TerminalServiceConfiguration()
            {
                _configLock = new ReaderWriterLockSlim();
                _terminals = new Dictionary<string, Terminal>();
                _queues = new Dictionary<int, Queue>();
                _queueRelatedTerminalCodes = new Dictionary<int, HashSet<string>>();
            }

            public void Dispose()
            {
                _configLock?.Dispose();
            }

            public Terminal GetTerminal(string terminalCode)
            {
                _configLock.EnterReadLock();
                try
                {
                    // A request without a code finds no terminal.
                    Terminal terminal = null;
                    if (terminalCode != null)
                    {
                        _terminals.TryGetValue(terminalCode, out terminal);
                    }

                    return terminal;
                }
                finally
                {
                    _configLock.ExitReadLock();
                }
            }

            public IReadOnlyList<Terminal> GetTerminals()
            {
                _configLock.EnterReadLock();
                try
                {
                    // Returns a new list, so callers can enumerate it after the lock is released,
                    // though the Terminal objects inside it are shared.
                    return _terminals.Values.ToList();
                }
                finally
                {
                    _configLock.ExitReadLock();
                }
            }

            public Queue GetQueue(int queueCode)
            {
                _configLock.EnterReadLock();
                try
                {
                    _queues.TryGetValue(queueCode, out var queue);
                    return queue;
                }
                finally
                {
                    _configLock.ExitReadLock();
                }
            }

            public HashSet<string> GetQueueRelatedTerminalCodes(int queueCode)
            {
                _configLock.EnterReadLock();
                try
                {
                    if (!_queueRelatedTerminalCodes.TryGetValue(queueCode, out var terminals))
                    {
                        return null;
                    }

                    return terminals;
                }
                finally
                {
                    _configLock.ExitReadLock();
                }
            }

            public void OnConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
            {
                // Runs on whichever thread raises the configuration event, and the rebuild
                // finishes there before the handler returns.
                UpdateConfig(e.Configuration);
            }

            public void UpdateConfig(PluginConfiguration configuration)
            {
                // A null configuration is ignored, and the previous snapshot stays in use.
                if (configuration is null)
                {
                    return;
                }

                UpdateConfigInternal(configuration);
            }

            /// <summary>
            /// Builds complete new maps without holding the lock, then swaps them in under the
            /// write lock. Readers therefore see either the whole old snapshot or the whole new
            /// one. If building throws, the old maps remain.
            /// </summary>
            private void UpdateConfigInternal(PluginConfiguration configuration)
            {
                // ToDictionary throws on a duplicate or null terminal code, which aborts the
                // update before the swap.
                var terminals = configuration.Terminals.ToDictionary(t => t.Code, t => t);

                var queues = new Dictionary<int, Queue>();
                var queueRelatedTerminalCodes = new Dictionary<int, HashSet<string>>();
                foreach (var queueGroup in configuration.QueueGroups)
                {
                    foreach (var queue in queueGroup.Queues)
                    {
                        // A queue code repeated across groups overwrites the earlier entry, so the
                        // last queue wins here, unlike the first-wins map in
                        // ChangeTerminalStatusInternal.
                        queues[queue.Code] = queue;
                        queueRelatedTerminalCodes[queue.Code] = new HashSet<string>();

                        // Scans every terminal for each queue, so the cost grows with queues times
                        // terminals. Terminals without a predicate or with an empty code list
                        // never appear in any set.
                        foreach (var terminal in configuration.Terminals)
                        {
                            if (terminal.OrdersPredicate != null &&
                                !terminal.OrdersPredicate.ShowQueueCodes.IsNullOrEmpty() &&
                                terminal.OrdersPredicate.ShowQueueCodes.Contains(queue.Code))
                            {
                                queueRelatedTerminalCodes[queue.Code].Add(terminal.Code);
                            }
                        }
                    }
                }

                // All three maps and both counts change together under the write lock.
                _configLock.EnterWriteLock();
                try
                {
                    _terminals = terminals;
                    _queues = queues;
                    _queueRelatedTerminalCodes = queueRelatedTerminalCodes;
                    TerminalsCount = _terminals.Count;
                    QueuesCount = _queues.Count;
                }
                finally
                {
                    _configLock.ExitWriteLock();
                }
            }
        }
    }
}
