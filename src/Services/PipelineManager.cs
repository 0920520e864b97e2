/*
 * Queues kitchen-order events per order and runs each one through a shared chain of TPL Dataflow
 * blocks: bump handling, filtering, data extraction, balancing, routing, history, printing and
 * external save. Enqueue places an event in a buffer keyed by the kitchen order id. That buffer
 * feeds an order block, which handles one event at a time, sends it into the base pipeline and
 * waits for the event's completion signal before taking the next. Stages pass a growing tuple of
 * contexts; a failure is stored on the EventContext, so later stages skip their work and pass
 * nulls on. Per-order buffers are created on an order's first event and removed under a shared
 * lock once they run dry.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.KdsBalancerPlugin.Extensions;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Constants;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Metrics.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Events of the same order are serialized by their per-order queue, while events of different
    /// orders share the base blocks, and each base block handles one message at a time.
    /// </summary>
    internal sealed class PipelineManager : IEventQueueManager<(EventContext eventContext, BumpContext bumpContext)>
    {
        /// <summary>
        /// Used by both the per-order buffer and its action block, so events of one order leave in
        /// the order they were posted.
        /// </summary>
        private static readonly ExecutionDataflowBlockOptions s_OrderQueueOptions = 
            new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = 1, // последовательная обработка событий внутри одного заказа
                BoundedCapacity = DataflowBlockOptions.Unbounded,
                EnsureOrdered = true,
            };

        /// <summary>
        /// Options for every base pipeline block. MaxDegreeOfParallelism stays at the dataflow
        /// default of 1, so each stage handles one message at a time. Unbounded capacity means Post
        /// and SendAsync are accepted without waiting for space.
        /// </summary>
        private static readonly ExecutionDataflowBlockOptions s_QueueOptions = new()
        {
            BoundedCapacity = DataflowBlockOptions.Unbounded,
            EnsureOrdered = false,
        };

        /// <summary>
        /// Completing a source also completes its linked target. This is how buffer.Complete() in
        /// the order block's finally ends that order's action block.
        /// </summary>
        private static readonly DataflowLinkOptions s_DataflowLinkOptions = new() { PropagateCompletion = true };

        /// <summary>
        /// Static, so every PipelineManager instance shares the per-order buffers. A buffer exists
        /// only while its order has events queued or in progress.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, BufferBlock<(EventContext, BumpContext)>> _queue = new();

        /// <summary>
        /// Guards creating, posting to and removing the per-order queues, so an event is never
        /// posted to a queue that is being removed, and each queue is created and removed once.
        /// </summary>
        private static readonly object s_QueueLock = new();

        private readonly IPluginLogger _logger;
        private readonly ITerminalRouter _terminalRouter;
        private readonly IHistoryManager _historyManager;
        private readonly IExternalDataAdapter _externalDataAdapter;
        private readonly IOrderDataExtractor _orderDataExtractor;
        private readonly IOrderFilter _orderFilter;
        private readonly IBalancer _balancer;
        private readonly IPrintService _printService;
        private readonly TimeProvider _timeProvider;

        /// <summary>
        /// Gauge of how many per-order queues exist: CreateNewOrderPipeline increments it when it
        /// builds one, and the order block's finally decrements it when that queue is removed.
        /// </summary>
        private readonly IManagedCounterMetric _queuesCurrent;

        /// <summary>
        /// Entry block of the shared stage chain built by CreateBasePipeline; every order block
        /// sends its events here.
        /// </summary>
        private readonly TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext)> _basePipeline;
        private readonly PluginSettings _pluginSettings;
        private readonly IKitchenOrderUpdaterService _kitchenOrderUpdaterService;
        private readonly IComboTagService _comboTagService;


        public PipelineManager(IPluginLogger logger,
            ITerminalRouter terminalRouter,
            IHistoryManager historyManager,
            IExternalDataAdapter externalDataAdapter,
            IOrderDataExtractor orderDataExtractor,
            IOrderFilter orderFilter,
            IMetricProvider metricProvider,
            IBalancer balancer,
            IPrintService printService,
            TimeProvider timeProvider,
            PluginSettings pluginSettings,
            IKitchenOrderUpdaterService kitchenOrderUpdaterService,
            IComboTagService comboTagService)
        {
            CheckThat.IsNotNull(logger, nameof(logger));
            CheckThat.IsNotNull(terminalRouter, nameof(terminalRouter));
            CheckThat.IsNotNull(historyManager, nameof(historyManager));
            CheckThat.IsNotNull(externalDataAdapter, nameof(externalDataAdapter));
            CheckThat.IsNotNull(orderFilter, nameof(orderFilter));
            CheckThat.IsNotNull(orderDataExtractor, nameof(orderDataExtractor));
            CheckThat.IsNotNull(metricProvider, nameof(metricProvider));
            CheckThat.IsNotNull(balancer, nameof(balancer));
            CheckThat.IsNotNull(printService, nameof(printService));
            CheckThat.IsNotNull(timeProvider, nameof(timeProvider));
            CheckThat.IsNotNull(pluginSettings, nameof(pluginSettings));
            CheckThat.IsNotNull(kitchenOrderUpdaterService, nameof(kitchenOrderUpdaterService));
            CheckThat.IsNotNull(comboTagService, nameof(comboTagService));

            _logger = logger;
            _terminalRouter = terminalRouter;
            _historyManager = historyManager;
            _externalDataAdapter = externalDataAdapter;
            _orderDataExtractor = orderDataExtractor;
            _orderFilter = orderFilter;
            _balancer = balancer;
            _printService = printService;
            _timeProvider = timeProvider;

            _pluginSettings = pluginSettings;
            _kitchenOrderUpdaterService = kitchenOrderUpdaterService;
            _comboTagService = comboTagService;

            _queuesCurrent = metricProvider.GetManagedCounter(BusinessMetricName.QueuesCurrent);

            _basePipeline = CreateBasePipeline();
        }

        /// <summary>
        /// True when the order has no queue or its buffer holds nothing. Count covers only messages
        /// still in the BufferBlock, not one already taken by the order block and being processed.
        /// </summary>
        internal bool IsQueueEmpty(Guid orderId) =>
            !_queue.TryGetValue(orderId, out var buffer) || 
            buffer.Count == 0;

        /// <summary>
        /// True when the order's queue was never created or has already been removed by the order
        /// block's finally.
        /// </summary>
        internal bool IsQueueRemoved(Guid orderId) => !_queue.TryGetValue(orderId, out _);

        public void Enqueue((EventContext eventContext, BumpContext bumpContext) context)
        {
            // An event without an EventContext, a kitchen order or an id has no queue to go to and
            // is dropped without logging.
            var orderId = context.eventContext?.KitchenOrder?.Id;

            if (!orderId.HasValue)
            {
                return;
            }

            // Under the lock GetOrAdd calls CreateNewOrderPipeline once per new queue, so the queue
            // counter is incremented once for each queue stored.
            lock (s_QueueLock)
            {
                // Post cannot be refused here. The buffer is unbounded, and since only code under
                // this lock completes it, a buffer is never completed while it is still stored in
                // _queue.
                _queue.GetOrAdd(orderId.Value, CreateNewOrderPipeline).Post(context);
            }
        }
        
        /// <summary>
        /// Builds the stage chain and returns its entry. The links are made at the end of the
        /// method, and the path an event takes depends on KouEnabled and on the link predicates.
        /// </summary>
        private TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext)> CreateBasePipeline()
        {
            // Identity step, so callers have one fixed entry block whether or not the kitchen
            // order updater stage is linked in.
            var pipelineEntry = new TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext)>(e =>
            {
                return (e.Item1, e.Item2);
            }, s_QueueOptions);

            // Errors here are only logged: the event goes on unchanged, and no exception is stored
            // on the EventContext.
            var kitchenOrderUpdaterBlock = new TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext)>(e =>
            {

                // This block runs only when KouEnabled is set. Otherwise pipelineEntry links
                // straight to the filter.
                try
                {
                    _kitchenOrderUpdaterService.UpdateKitchenOrder(e.Item1, e.Item2);
                    return (e.Item1, e.Item2);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Error updating kitchen order in kitchenOrderUpdaterBlock.");
                    return (e.Item1, e.Item2);
                }
            }, s_QueueOptions);

            // First stage that reacts to a stored exception: it calls Abort on the context and
            // passes the context on with no BumpContext.
            var filterOrder = new TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    e.Item1.Abort();
                    return (e.Item1, null);
                }

                try
                {
                    var ctx = e.Item1;
                    // A removed order has its balance data and combo tags cleared before the
                    // filter runs, whatever the filter then returns.
                    if (ctx.KitchenOrderEventType == EntityEventType.Removed)
                    {
                        _balancer.ClearClosedOrderBalanceData(ctx);
                        _comboTagService.RemoveKitchenOrderItemsComboTag(ctx.KitchenOrder);
                    }
                    return _orderFilter.FilterOrder(e.Item1, e.Item2);
                }
                catch (Exception exception)
                {
                    // Each stage catches its own failure, stores it with SetException and passes
                    // the EventContext on with null companions. A failing event therefore still
                    // reaches an end block and has its completion signalled, instead of faulting a
                    // block that all orders share.
                    e.Item1.SetException(exception);
                    return (e.Item1, null);
                }
            }, s_QueueOptions);

            // Reached only by events that carry a BumpContext. The router's returned pair is what
            // moves on to filterOrder.
            var processBumpRequest = new TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext)>(e =>
            {
                // Skips work for an event that already holds an exception. Every later stage opens
                // with the same check.
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null);
                }

                try
                {
                    return _terminalRouter.ProcessBumpRequest(e.Item1, e.Item2);
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null);
                }
            }, s_QueueOptions);

            // From here the tuple grows: extraction adds the OrderContext, balancing adds a
            // QueueContext and routing adds a TerminalRoutingContext.
            var extractData = new TransformBlock<(EventContext, BumpContext), (EventContext, BumpContext, OrderContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null, null);
                }

                try
                {
                    return _orderDataExtractor.ExtractOrderData(e.Item1, e.Item2);
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null, null);
                }
            }, s_QueueOptions);

            var balance = new TransformBlock<(EventContext, BumpContext, OrderContext), (EventContext, BumpContext, OrderContext, QueueContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null, null, null);
                }

                try
                {
                    return _balancer.Balance(e.Item1, e.Item2, e.Item3);
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null, null, null);
                }
            }, s_QueueOptions);

            var route = new TransformBlock<(EventContext, BumpContext, OrderContext, QueueContext), (EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null, null, null, null);
                }

                try
                {
                    var result = _terminalRouter.Route(e.Item1, e.Item2, e.Item3, e.Item4);
                    var ctx = result.Item1;
                    // Balance data is also cleared once routing marks the order's processing as
                    // final, in the same way as for a removed order in filterOrder.
                    if (ctx.IsFinalOrderProcessing)
                    {
                        _balancer.ClearClosedOrderBalanceData(ctx);
                    }

                    return result;
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null, null, null, null);
                }
            }, s_QueueOptions);

            var history = new TransformBlock<(EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext), (EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null, null, null, null);
                }

                try
                {
                    return _historyManager.RecordChanges(e.Item1, e.Item2, e.Item3, e.Item4, e.Item5);
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null, null, null, null);
                }
            }, s_QueueOptions);

            var print = new TransformBlock<(EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext), (EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null, null, null, null);
                }

                try
                {
                    _printService.PrintOrder(e.Item1, e.Item2, e.Item3, e.Item4, e.Item5);
                    // PrintOrder returns nothing, so on success the stage forwards its input tuple
                    // unchanged.
                    return (e.Item1, e.Item2, e.Item3, e.Item4, e.Item5);
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null, null, null, null);
                }
            }, s_QueueOptions);

            // Last transforming stage; its output goes to afterProcessing, which logs any stored
            // exception and signals completion.
            var saveExternalData = new TransformBlock<(EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext), (EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext)>(e =>
            {
                if (e.Item1.Exception != null)
                {
                    return (e.Item1, null, null, null, null);
                }

                try
                {
                    return _externalDataAdapter.SaveExternalData(e.Item1, e.Item2, e.Item3, e.Item4, e.Item5);
                }
                catch (Exception exception)
                {
                    e.Item1.SetException(exception);
                    return (e.Item1, null, null, null, null);
                }
            }, s_QueueOptions);

            // Both end blocks use the shared options, so logging and signalling run for one event
            // at a time in each block.
            var afterProcessing = new ActionBlock<(EventContext, BumpContext, OrderContext, QueueContext, TerminalRoutingContext)>(AfterProcessing, s_QueueOptions);
            var dump = new ActionBlock<(EventContext, BumpContext)>(Dump, s_QueueOptions);


            // Example: with KouEnabled false, an event with no BumpContext goes from pipelineEntry
            // to filterOrder, then extractData and on to afterProcessing. A bump request goes from
            // pipelineEntry to processBumpRequest, then to filterOrder, and from there the same
            // way.
            if (_pluginSettings.KouEnabled)
            {
                pipelineEntry.LinkTo(kitchenOrderUpdaterBlock, s_DataflowLinkOptions);
                // Events without a BumpContext go straight to filtering. Bump requests first pass
                // through processBumpRequest, which then feeds filterOrder.
                kitchenOrderUpdaterBlock.ConditionalLinkTo(filterOrder, processBumpRequest, e => e.Item2 == null, s_DataflowLinkOptions);
            }
            else
            {
                pipelineEntry.ConditionalLinkTo(filterOrder, processBumpRequest, e => e.Item2 == null, s_DataflowLinkOptions);
            }

            processBumpRequest.LinkTo(filterOrder, s_DataflowLinkOptions);
            // Events whose context reports AbortProcessing leave here for dump and skip every
            // later stage; all other events go on to extractData.
            filterOrder.ConditionalLinkTo(dump, extractData, e => e.Item1.AbortProcessing, s_DataflowLinkOptions);
            extractData.LinkTo(balance, s_DataflowLinkOptions);
            balance.LinkTo(route, s_DataflowLinkOptions);
            route.LinkTo(history, s_DataflowLinkOptions);
            history.LinkTo(print, s_DataflowLinkOptions);
            print.LinkTo(saveExternalData, s_DataflowLinkOptions);
            saveExternalData.LinkTo(afterProcessing, s_DataflowLinkOptions);

            return pipelineEntry;
        }

        /// <summary>
        /// Builds an order's queue: an unbounded buffer linked to an action block, both handling
        /// one message at a time. Enqueue calls this factory through GetOrAdd under s_QueueLock.
        /// </summary>
        private BufferBlock<(EventContext, BumpContext)> CreateNewOrderPipeline(Guid orderId)
        {
            var entryBlock = new BufferBlock<(EventContext EventContext, BumpContext BumpContext)>(s_OrderQueueOptions);

            // Declared before it is assigned so the lambda can read orderBlock.InputCount in its
            // finally.
            ActionBlock<(EventContext EventContext, BumpContext BumpContext)> orderBlock = null;
            // The block awaits the whole run of one event before it takes the next, so events of
            // one order do not overlap in the base pipeline unless the event's EventCompleted is
            // null.
            orderBlock = new ActionBlock<(EventContext EventContext, BumpContext BumpContext)>(async e =>
            {
                try
                {
                    var logStringPrefix = GetLogPrefix(e.EventContext);
                    _logger.Information($"{logStringPrefix} Start order processing.");

                    await ProcessOrderEventAsync(e, logStringPrefix);

                    _logger.Information($"{logStringPrefix} Order processing was ended.");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, $"Order's [{orderId}] event processing was aborted with error.");
                }
                finally
                {
                    // A queue is removed, after a failed event too, only when nothing more waits in
                    // its buffer or in this block's input, so the next event for this order builds
                    // a fresh queue. Enqueue posts under the same lock, so no event lands in a
                    // buffer that is then completed.
                    lock (s_QueueLock)
                    {
                        // Example: events E1 and E2 for one order are posted together. After E1,
                        // E2 is still in the buffer or in orderBlock's input, so the queue stays.
                        // After E2 both counts are 0, so the queue is removed, the gauge goes back
                        // down, and Complete ends both blocks through the propagating link.
                        if (entryBlock.Count == 0 && orderBlock.InputCount == 0 && _queue.TryRemove(orderId, out var buffer))
                        {
                            _queuesCurrent?.Decrement();
                            buffer.Complete();
                        }
                    }
                }
            }, s_OrderQueueOptions);


            entryBlock.LinkTo(orderBlock, s_DataflowLinkOptions);

            // A failing metric is logged and does not stop the queue from being returned and
            // stored.
            try
            {
                _queuesCurrent?.Increment();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Orders queue counter incrementing error.");
            }

            return entryBlock;
        }

        /// <summary>
        /// Hands the event to the base pipeline, then waits for an end block to signal
        /// EventCompleted.
        /// </summary>
        private async Task ProcessOrderEventAsync((EventContext EventContext, BumpContext BumpContext) e, string logPrefix)
        {
            using (var ctks = new CancellationTokenSource())
            {
                // The hand-off is bounded to 10000 ms; with unbounded base blocks, SendAsync
                // normally completes at once.
                ctks.CancelAfter(10000);
                await _basePipeline.SendAsync(e, ctks.Token);
            }

            // Without a completion source there is nothing to wait for. The order block then moves
            // on to its next event while this one may still be in the pipeline.
            if (e.EventContext.EventCompleted == null)
            {
                return;
            }

            // Waits up to 10000 ms, measured on _timeProvider rather than read directly from the
            // system clock.
            var timeoutTask = e.EventContext.EventCompleted.Task.WaitAsync(TimeSpan.FromMilliseconds(10000), _timeProvider);
            await timeoutTask;
            
            if (timeoutTask.IsCanceled || !timeoutTask.IsCompleted)
            {
                _logger.Error($"{logPrefix} Task was interrupted by timeout. Skip order event processing.");
            
                e.EventContext.EventCompleted?.TrySetCanceled();
            }
        }

        /// <summary>
        /// End block for events that filterOrder sent away. It logs any stored exception and
        /// completes the signal with true, in the same way as AfterProcessing.
        /// </summary>
        private void Dump((EventContext eventContext, BumpContext bumpContext) context)
        {
            if (context.eventContext.Exception != null)
            {
                LogError(context.eventContext);
            }

            // TrySetResult does not throw if the source was already completed or cancelled, for
            // instance after a wait has timed out.
            context.eventContext.EventCompleted?.TrySetResult(true);
        }

        /// <summary>
        /// End block for events that passed every stage, or that carried an exception through them
        /// with null companions.
        /// </summary>
        private void AfterProcessing((EventContext eventContext, BumpContext bumpContext, OrderContext orderContext, QueueContext queueContext, TerminalRoutingContext terminalRoutingContext) context)
        {
            if (context.eventContext.Exception != null)
            {
                LogError(context.eventContext);
            }

            context.eventContext.EventCompleted?.TrySetResult(true);
        }

        private void LogError(EventContext eventContext)
        {
            var logStringPrefix = GetLogPrefix(eventContext);
            _logger.Error(eventContext.Exception, $"[{logStringPrefix}] Error processing order event.");
        }

        /// <summary>
        /// Example: a correlation id "c1" and order id "o1" give [c1][PipelineManager][o1]; with no
        /// kitchen order, the last brackets stay empty.
        /// </summary>
        private static string GetLogPrefix(EventContext eventContext) => $"[{eventContext.CorrelationId}][{nameof(PipelineManager)}][{eventContext.KitchenOrder?.Id}]";
    }
}
