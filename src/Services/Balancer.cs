using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.BalanceResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.KitchenItem;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Balancer.QueueLoadResult;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Entities;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Repositories.Contracts;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Models;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services;
using Brarovo.Front.Api.KdsBalancerPlugin.Configuration.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
	/// <summary>
	/// Вспомогательный класс для балансировки заказов между разными кухонными очередями.
	/// </summary>
	public abstract class Balancer: IBalancer, IDisposable, IHasCache
	{
		protected Balancer(
			[NotNull] IPluginLogger logger,
			[NotNull] IConfigurationManager configurationManager,
			[NotNull] IBalanceResultRepository balanceResultRepository,
			[NotNull] IPluginContextService pluginContextService)
		{
			Utils.CheckThat.IsNotNull(logger, nameof(logger));
			Utils.CheckThat.IsNotNull(configurationManager, nameof(configurationManager));
			Utils.CheckThat.IsNotNull(balanceResultRepository, nameof(balanceResultRepository));
			Utils.CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));

			_logger = logger;

			_configurationManager = configurationManager;
			_balanceResultRepository = balanceResultRepository;
			_pluginContextService = pluginContextService;

			_configLock = new ReaderWriterLockSlim();
			QueueLoadByQueueCodeMap = new ConcurrentDictionary<int, int>();
			BalanceResultByKitchenOrderIdMap = new ConcurrentDictionary<Guid, IBalanceResult>();

			// The settings and the load map are built under the write lock, and the handler is
			// subscribed under it too, so a concurrent settings change has to wait for this
			// block.
			_configLock.EnterWriteLock();
			_configurationManager.ConfigurationChanged += OnConfigurationChanged;

			var configuration = configurationManager.GetConfiguration();

			try
			{
				BalanceInfo = BalanceData.Create(configuration);
				UpdateCache(configuration);
			}
			finally { _configLock.ExitWriteLock(); }

			// This runs after UpdateCache so that restored counts are added to queues that already
			// exist in the current settings.
			RestoreQueueLoadsFromDatabase();
		}

		/// <summary>
		/// Загружает данные по балансировкам из базы
		/// и восстанавливает загрузку очередей на основе
		/// уже балансировавшихся заказов.
		/// </summary>
		private void RestoreQueueLoadsFromDatabase()
		{
			try
			{
				var balanceResults = _balanceResultRepository.GetAll();
				if (balanceResults == null || balanceResults.Count == 0)
				{
					return;
				}

				var existingOrders = _pluginContextService.GetKitchenOrders(includeExternalData: false)
					.ToDictionary(o => o.Id, o => o);

				int restoredCount = 0;

				foreach (var entity in balanceResults)
				{
					// Only orders that are still open are restored. Saved results of closed or
					// removed orders are neither cached nor counted, so they add no load.
					if (!existingOrders.TryGetValue(entity.KitchenOrderId, out _)) continue;

					var balanceResult = entity.GetBalanceResult();
					if (balanceResult == null) continue;

					BalanceResultByKitchenOrderIdMap[entity.KitchenOrderId] = balanceResult;

					// Восстанавливаем загрузку очередей
					var queueLoadResult = balanceResult.GetQueueLoadResult();
					if (queueLoadResult != null && queueLoadResult.QueueLoadByCode != null && queueLoadResult.QueueLoadByCode.Count > 0)
					{
						foreach (var kv in queueLoadResult.QueueLoadByCode)
						{
							// Each count is replayed as single increments. A saved load of {3: 2}
							// adds 2 to queue 3, on top of the zeros that UpdateCache set up in
							// the constructor.
							for (int i = 0; i < kv.Value; i++)
								IncrementQueueLoad(kv.Key);
						}
						restoredCount++;
					}
				}

				LogFormatted(
					$"Загрузка очередей восстановлена из базы данных. " +
					$"Восстановлено заказов: {restoredCount}/{balanceResults.Count}",
					nameof(RestoreQueueLoadsFromDatabase));

				LogQueuesLoadState();
			}
			catch (Exception ex)
			{
				// Any failure is logged and swallowed, so construction still finishes. Queue loads
				// may then be only partly restored.
				_logger.Error($"Ошибка при восстановлении загрузки очередей из базы данных: {ex.Message}");
			}
		}

		/// <summary>
		/// Динамически формирует очереди для приготовления заказа.
		/// </summary>
		/// <param name="eventContext">Контекст события обновления заказа.</param>
		/// <param name="bumpContext">Контекст bump-а.</param>
		/// <param name="orderContext">Заказ, для которого формируются очереди.</param>
		/// <returns>Бизнес-контексты для продолжения обработки.</returns>
		public (EventContext, BumpContext, OrderContext, QueueContext) Balance(
			EventContext eventContext,
			BumpContext bumpContext,
			OrderContext orderContext)
		{
			// The settings are copied under the read lock so the whole balancing pass works on one
			// consistent set of rules. A settings change arriving mid-pass under the write lock
			// cannot mix old and new queue data into one result.
			_configLock.EnterReadLock();
			BalanceDataSnapshot balanceDataSnapshot;
			try { balanceDataSnapshot = new BalanceDataSnapshot(BalanceInfo); }
			finally { _configLock.ExitReadLock(); }

			var kitchenOrderId = orderContext.KitchenOrderId;
			var correlationId = eventContext.CorrelationId;

			LogFormatted(
				"В балансировщик получен заказ.",
				nameof(Balance),
				correlationId,
				kitchenOrderId);

			// This must be read before SaveBalanceResultToDatabase and AddOrderToLocalCache
			// overwrite it. Otherwise the load difference below would be computed against the new
			// result and come out as zero.
			var previousBalanceResult = GetPreviousBalanceResult(kitchenOrderId);
			var previousQueueLoadResult = previousBalanceResult?.GetQueueLoadResult();

			var balanceResult = GetBalanceResult(
				orderContext,
				balanceDataSnapshot,
				kitchenOrderId,
				correlationId,
				previousBalanceResult);

			// A null result means no queue type or queue fits the items. The order then gets an
			// empty queue context and nothing is saved or counted.
			if (balanceResult == null)
			{
				return (eventContext, bumpContext, orderContext, QueueContext.Empty);
			}

			// Only the change in per-queue counts against the previous result is applied. This
			// means rebalancing the same order again does not count its items twice.
			CalculateQueuesLoad(balanceResult, previousQueueLoadResult);
			SaveBalanceResultToDatabase(kitchenOrderId, balanceResult);
			AddOrderToLocalCache(kitchenOrderId, balanceResult);

			var queueByQueueTypes = balanceResult.GetSelectedQueuesByQueueType();

			LogFormatted(
				$"Балансировка заказа завершена, итоговые данные по доступным очередям для позиций:\n" +
				$"{string.Join(";\n", queueByQueueTypes)}",
				nameof(Balance),
				correlationId,
				kitchenOrderId);

			LogQueuesLoadState();

			var queueContext = new QueueContext(queueByQueueTypes);

			return (eventContext, bumpContext, orderContext, queueContext);
		}

		/// <summary>
		/// Получить результат балансировки для заказа.
		/// </summary>
		private IBalanceResult GetBalanceResult(
			OrderContext orderContext,
			BalanceDataSnapshot balanceDataSnapshot,
			Guid kitchenOrderId,
			Guid correlationId,
			IBalanceResult previousBalanceResult)
		{
			if (previousBalanceResult == null)
			{
				LogFormatted("Первая балансировка заказа...", nameof(GetBalanceResult), correlationId, kitchenOrderId);

				return BalanceKitchenOrderItems(
					kitchenOrderId,
					orderContext.SourceName,
					orderContext.KitchenItems,
					correlationId,
					balanceDataSnapshot);
			}
			else
			{
				// Only items that are new compared with the previous result are balanced. Merge
				// then combines them with the earlier queue choices.
				var kitchenOrderNewItems = previousBalanceResult.GetNewItems(orderContext);

				if (kitchenOrderNewItems.Count == 0)
				{
					LogFormatted(
						$"Заказ балансировался ранее и не требует ребалансировки, предыдущий результат балансировки: {string.Join("; ", previousBalanceResult.GetSelectedQueuesByQueueType())}",
						nameof(GetBalanceResult),
						correlationId,
						kitchenOrderId);

					// With no new items, the previous choices are kept and the subclass only
					// updates the item states.
					return UpdateOrderBalanceState(orderContext, previousBalanceResult, correlationId);
				}
				else
				{
					LogFormatted(
						$"Заказ балансировался ранее, но требует ребалансировки из за новых позиций: {kitchenOrderNewItems.Count} шт.",
						nameof(GetBalanceResult),
						correlationId,
						kitchenOrderId);

					var rebalanceResult = BalanceKitchenOrderItems(
						kitchenOrderId,
						orderContext.SourceName,
						kitchenOrderNewItems,
						correlationId,
						balanceDataSnapshot);

					// New items that fit no queue leave the previous choices as they are, as if
					// there were no new items.
					return rebalanceResult == null
						? UpdateOrderBalanceState(orderContext, previousBalanceResult, correlationId)
						: previousBalanceResult.Merge(rebalanceResult);
				}
			}
		}

		public void ClearClosedOrderBalanceData(EventContext eventContext)
		{
			var orderId = eventContext.KitchenOrder.Id;
			var correlationId = eventContext.CorrelationId;

			// The cache is consulted first, then the repository, so an order that was dropped by
			// ClearCache or by a queue removal still releases its queue load.
			var previousBalanceResult = GetPreviousBalanceResult(orderId);
			if (previousBalanceResult == null)
			{
				LogFormatted("Не найден заказ!", nameof(ClearClosedOrderBalanceData), correlationId, orderId, LogLevel.Error);
				return;
			}

			ClearClosedOrderBalanceDataInternal(orderId, correlationId, previousBalanceResult);
		}

		/// <summary>
		/// Логика очистки информации о завершенных в спиннере позициях уже закрытых заказов.
		/// </summary>
		/// <param name="kitchenOrderId">Строковый идентификатор заказа.</param>
		/// <param name="correlationId">Идентификатор для логов.</param>
		/// <param name="previousBalanceResult">Предыдущий результат балансировки заказа.</param>
		protected abstract void ClearClosedOrderBalanceDataInternal(Guid kitchenOrderId, Guid correlationId, IBalanceResult previousBalanceResult);

		/// <summary>
		/// Балансировка позиций заказа.
		/// </summary>
		/// <param name="kitchenOrderId">Идентификатор заказа.</param>
		/// <param name="orderSource">Исходник заказа, по которому нужно фильтровать очереди.</param>
		/// <param name="kitchenOrderItems">Позиции, которые нужно сбалансировать.</param>
		/// <param name="correlationId">Строковый идентификатор для корелляции событий.</param>
		/// <param name="balanceDataSnapshot">Правила балансировки.</param>
		private IBalanceResult BalanceKitchenOrderItems(
			Guid kitchenOrderId,
			string orderSource,
			IReadOnlyCollection<KitchenOrderItem> kitchenOrderItems,
			Guid correlationId,
			BalanceDataSnapshot balanceDataSnapshot)
		{
			// This is a deferred query. It is enumerated again by the log line, by
			// GetApplicableQueueTypeIds and by GetApplicableQueuesForOrderItems. Duplicates are
			// removed by KitchenOrderItemBasicInfo.Comparer each time.
			var kitchenOrderItemBasicInfos = kitchenOrderItems
				.Select(item => new KitchenOrderItemBasicInfo(
					item.Id,
					item.CookingPlaceId,
					item.ProcessingStatus,
					item.ProductName))
				.Distinct(KitchenOrderItemBasicInfo.Comparer);

			LogFormatted(
				$"Балансировка заказа, данные по позициям: {string.Join(";", kitchenOrderItemBasicInfos)}",
				nameof(BalanceKitchenOrderItems),
				correlationId,
				kitchenOrderId);

			var applicableQueueTypeIds = GetApplicableQueueTypeIds(kitchenOrderItemBasicInfos, balanceDataSnapshot);
			if (applicableQueueTypeIds.Count == 0)
			{
				LogFormatted(
					$"Балансировка заказа не удалась: не было найдено подходящих типов очередей.",
					nameof(BalanceKitchenOrderItems),
					correlationId,
					kitchenOrderId,
					LogLevel.Warning);

				return null;
			}

			LogFormatted(
				$"Балансировка заказа, данные по доступным типам очередей: {string.Join(";", applicableQueueTypeIds)}",
				nameof(BalanceKitchenOrderItems),
				correlationId,
				kitchenOrderId);

			// GetQueuesByQueueTypes is an iterator. Any() and later uses each re-read the snapshot
			// map, which gives the same result because the snapshot does not change.
			var availableQueues = GetQueuesByQueueTypes(applicableQueueTypeIds, balanceDataSnapshot);
			if (!availableQueues.Any())
			{
				LogFormatted("Балансировка заказа не удалась: не было найдено подходящих очередей.",
					nameof(BalanceKitchenOrderItems),
					correlationId,
					kitchenOrderId,
					LogLevel.Warning);

				return null;
			}

			var preliminaryQueues = GetApplicableQueuesForOrderItems(kitchenOrderItemBasicInfos, availableQueues, balanceDataSnapshot);
			var preliminaryQueuesFilteredBySource = GetApplicableQueuesByQueueGroupSources(orderSource, preliminaryQueues, balanceDataSnapshot);

			LogFormatted(
				$"Балансировка заказа, предварительные данные по доступным очередям для позиций:\n{string.Join(";\n", preliminaryQueuesFilteredBySource)}",
				nameof(BalanceKitchenOrderItems),
				correlationId,
				kitchenOrderId);

			return BalanceItemsByCurrentQueueLoad(preliminaryQueuesFilteredBySource, balanceDataSnapshot);
		}

		/// <summary>
		/// Логика обновления состояния очереди блюд заказа. Должна вызываться, если заказ уже балансировался, но изменился состав блюд заказа.
		/// </summary>
		/// <param name="orderContext">Заказ, для которого нужно обновить состояние очереди.</param>
		/// <param name="previousBalanceResult">Результат предыдущей балансировки заказа.</param>
		/// <param name="correlationId">Идентификатор для логов.</param>
		protected abstract IBalanceResult UpdateOrderBalanceState(OrderContext orderContext, IBalanceResult previousBalanceResult, Guid correlationId);

		/// <summary>
		/// Балансирует позиции заказа по текущей очереди приготовления.
		/// </summary>
		/// <param name="itemBalanceInfos">Данные по возможным очередям для позиций, которые необходимо сбалансировать.</param>
		/// <param name="balanceDataSnapshot">Правила балансировки.</param>
		protected abstract IBalanceResult BalanceItemsByCurrentQueueLoad(
			IEnumerable<KitchenOrderItemPreliminaryBalanceInfo> itemBalanceInfos,
			BalanceDataSnapshot balanceDataSnapshot);

		private BalanceData BalanceInfo { get; }

		/// <summary>
		/// Логика логгирования.
		/// </summary>
		/// <param name="message">Сообщение.</param>
		/// <param name="methodName">Имя метода, в котором вызывается логгирование.</param>
		/// <param name="correlationId">Идентификатор для логов.</param>
		/// <param name="orderId">Идентификатор заказа в логах.</param>
		/// <param name="logLevel">Уровень сообщения для вывода в логах.</param>
		protected void LogFormatted(
			string message,
			string methodName,
			Guid? correlationId = null,
			Guid? orderId = null,
			LogLevel logLevel = LogLevel.Information)
		{
			var formattedMessage =
				$"[{(correlationId.HasValue ? $"{correlationId}" : "-")}] " +
				$"[{nameof(Balancer)}] " +
				$"[{methodName}] " +
				$"[{(orderId.HasValue ? $"{orderId}" : "-")}]: " +
				$"{message}";

			// Any level other than Information or Error is written as a warning. Example output:
			// "[<correlation>] [Balancer] [Balance] [<order>]: message", with "-" in place of a
			// missing id.
			if (logLevel == LogLevel.Information)
			{
				_logger.Information(formattedMessage);
			}
			else if (logLevel == LogLevel.Error)
			{
				_logger.Error(formattedMessage);
			}
			else
			{
				_logger.Warning(formattedMessage);
			}
		}

		private readonly ReaderWriterLockSlim _configLock;
		private readonly IConfigurationManager _configurationManager;
		private readonly IBalanceResultRepository _balanceResultRepository;
		private readonly IPluginContextService _pluginContextService;

		/// <summary>
		/// Кешированные данные по количеству заказов в очередях, где ключ - код очереди,
		/// значение - кол-во позиций в очереди.
		/// </summary>
		private readonly ConcurrentDictionary<int, int> QueueLoadByQueueCodeMap;

		/// <summary>
		/// Кешированные данные по результатам балансировок, где ключ - идентификатор заказа, значение - результат балансировки.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, IBalanceResult> BalanceResultByKitchenOrderIdMap;

		/// <summary>
		/// Логгер.
		/// </summary>
		protected readonly IPluginLogger _logger;

		/// <summary>
		/// Очистить кэш результатов балансировки.
		/// </summary>
		public void ClearCache()
		{
			// Only cached results are cleared. Queue loads stay as they are, and later lookups
			// fall back to the repository.
			BalanceResultByKitchenOrderIdMap.Clear();
		}

		public void Dispose()
		{
			// The handler is unsubscribed before the lock is disposed, so a late settings event
			// does not hit a disposed lock.
			_configurationManager.ConfigurationChanged -= OnConfigurationChanged;

			_configLock?.Dispose();
		}

		/// <summary>
		/// Удалить заказ из локального кеша.
		/// </summary>
		/// <param name="kitchenOrderId">Идентификатор заказа.</param>
		protected void RemoveOrderFromLocalCache(Guid kitchenOrderId)
		{
			BalanceResultByKitchenOrderIdMap.TryRemove(kitchenOrderId, out _);
		}

		protected QueueData GetMinimumLoadedQueue(AvailableQueuesByType availableQueuesByType, BalanceDataSnapshot balanceDataSnapshot)
		{
			var queueArray = availableQueuesByType.Queues.ToArray();

			QueueData minimumLoadedQueueData = null;

			// Если очередь одна, то не нужно вычислять минимально загруженную из доступных очередей.
			if (queueArray.Length == 1)
			{
				// A single queue is returned without looking up its load. An empty set of queues
				// leaves the result null.
				minimumLoadedQueueData = queueArray.First();
			}
			else
			{
				// Иначе вычисляем, исходя из количества уже назначенных в очердь блюд.
				(var min, var queue) = (int.MaxValue, default(QueueData));

				foreach (var q in queueArray)
				{
					QueueLoadByQueueCodeMap.TryGetValue(q.Queue.Code, out var v);

					// With several queues, the one with the smallest load wins. Ties go to the
					// lowest queue code, so the choice is repeatable. A code missing from the map
					// counts as load 0.
					if (v > min) continue;

					// при равном v, если очередь q имеет код не меньше, чем текущий выбранный минимальный, то не изменяем выбранную
					if (v == min && q.Queue.Code >= queue.Queue.Code) continue;

					(min, queue) = (v, q);
				}

				minimumLoadedQueueData = queue;
			}

			return minimumLoadedQueueData;
		}

		protected void IncrementQueueLoad(int queueCode)
		{
			QueueLoadByQueueCodeMap
				.AddOrUpdate(queueCode, 1, (_, value) => value + 1);
		}

		protected void DecrementQueueLoad(int queueCode)
		{
			// A missing code is added with 0 rather than a negative value, and existing values
			// never drop below 0.
			QueueLoadByQueueCodeMap
				.AddOrUpdate(queueCode, 0, (_, value) => Math.Max(0, value - 1));
		}

		/// <summary>
		/// Выполняет обновление кэша и данных балансировки при изменении конфигурации плагина.
		/// </summary>
		private void OnConfigurationChanged(object sender, Configuration.Models.ConfigurationChangedEventArgs e)
		{
			_configLock.EnterWriteLock();
			try
			{
				LogFormatted(
					"Получены новые настройки плагина, обновление настроек балансировки...",
					nameof(OnConfigurationChanged),
					logLevel: LogLevel.Warning);

				// The cache update uses the new configuration directly. Both steps run under the
				// write lock, so Balance never sees the cache and the rules half updated.
				UpdateCache(e.Configuration);
				BalanceInfo.UpdateSettings(e.Configuration);

				LogFormatted(
					"Обновление настроек балансировки завершено.",
					nameof(OnConfigurationChanged),
					logLevel: LogLevel.Warning);
			}
			finally
			{
				_configLock.ExitWriteLock();
			}
		}

		protected void LogQueuesLoadState()
		{
			var sb = new StringBuilder();

			foreach (var queueLoad in QueueLoadByQueueCodeMap)
			{
				var queueCode = queueLoad.Key;
				var queueDataCount = queueLoad.Value;

				sb.AppendLine($"Очередь {queueCode} = {queueDataCount}");
			}

			_logger.Information($"Current queue load:\n{sb}");
		}

		private void UpdateCache(PluginConfiguration pluginConfiguration)
		{
			var removedQueueCodes = new List<int>();

			var actualQueueCodes = pluginConfiguration.QueueGroups
				.SelectMany(qg => qg.Queues)
				.Select(q => q.Code)
				.ToHashSet();

			foreach (var queueCode in QueueLoadByQueueCodeMap.Keys.ToList())
			{
				if (!actualQueueCodes.Contains(queueCode))
				{
					QueueLoadByQueueCodeMap.TryRemove(queueCode, out _);
					removedQueueCodes.Add(queueCode);
				}
			}

			// TryAdd leaves the load of existing queues untouched and starts new queues at 0. Only
			// queues missing from the settings lose their counts.
			foreach (var queueCode in actualQueueCodes)
			{
				QueueLoadByQueueCodeMap.TryAdd(queueCode, 0);
			}
			
			// Cached results are only dropped when a queue has been removed. Changes to the
			// settings alone keep the cached orders.
			if (removedQueueCodes.Count == 0)
				return;
			
			// Сбрасываем результаты балансировки заказов, которые использовали удалённые очереди
			var affectedOrderIds = new List<Guid>();

			foreach (var kvp in BalanceResultByKitchenOrderIdMap)
			{
				var queueTypes = kvp.Value.GetSelectedQueuesByQueueType();

				// An order whose selected queue was removed is removed from the cache only. Its
				// saved record in the repository is kept, and GetPreviousBalanceResult can still
				// load it from there.
				if (queueTypes.Any(qbqt => removedQueueCodes.Contains(qbqt.QueueData.Queue.Code)))
				{
					affectedOrderIds.Add(kvp.Key);
				}
			}

			foreach (var orderId in affectedOrderIds)
			{
				RemoveOrderFromLocalCache(orderId);
			}
		}

		protected IEnumerable<Queue> GetQueuesByQueueTypes(List<string> queueTypeIds, BalanceDataSnapshot balanceDataSnapshot)
		{
			var queueTypeIdsArray = queueTypeIds.ToArray();

			foreach (var queueTypeId in queueTypeIdsArray)
			{
				if (balanceDataSnapshot.QueuesByQueueTypeMap.TryGetValue(queueTypeId, out var queueCandidates))
				{
					foreach (var queue in queueCandidates)
					{
						yield return queue;
					}
				}
			}
		}

		/// <summary>
		/// Сбалансировать доступные очереди в зависимости от исходника заказа и правил проброса очередей
		/// между группами очередей для исходников заказов.
		/// </summary>
		/// <param name="orderSource">Исходных заказа.</param>
		/// <param name="itemsBalanceInfo">Данные по возможным очередям для позиций, которые необходимо сбалансировать.</param>
		/// <param name="balanceDataSnapshot">Правила балансировки.</param>
		private IEnumerable<KitchenOrderItemPreliminaryBalanceInfo> GetApplicableQueuesByQueueGroupSources(
			[CanBeNull] string orderSource,
			IEnumerable<KitchenOrderItemPreliminaryBalanceInfo> itemsBalanceInfo,
			BalanceDataSnapshot balanceDataSnapshot)
		{
			IReadOnlyList<QueueGroup> allowedGroups;

			// An empty source, an unknown source, or a source mapped to an empty group list all
			// fall back to EmptySourceGroups.
			if (string.IsNullOrEmpty(orderSource))
			{
				allowedGroups = balanceDataSnapshot.EmptySourceGroups;
			}
			else if (balanceDataSnapshot.QueueGroupsBySourceMap.TryGetValue(orderSource, out var sourceGroups) && sourceGroups.Count > 0)
			{
				allowedGroups = sourceGroups;
			}
			else
			{
				allowedGroups = balanceDataSnapshot.EmptySourceGroups;
			}

			foreach (var item in itemsBalanceInfo)
			{
				// Items that cannot be balanced pass through unchanged, without source filtering.
				if (!item.CanBeBalanced)
				{
					yield return item;
					continue;
				}

				var filteredAvailableQueues = new List<AvailableQueuesByType>();

				foreach (var availableQueuesByType in item.AvailableQueuesByType)
				{
					var filteredQueues = new List<QueueData>();

					foreach (var queueData in availableQueuesByType.Queues)
					{
						// Every queue must be present in QueueGroupByQueueMap; otherwise the
						// indexer throws KeyNotFoundException.
						if (allowedGroups.Contains(balanceDataSnapshot.QueueGroupByQueueMap[queueData.Queue]))
						{
							filteredQueues.Add(queueData);
						}
					}

					// Queue types left with no queue after filtering are dropped from the item
					// entirely.
					if (filteredQueues.Count > 0)
					{
						filteredAvailableQueues.Add(new AvailableQueuesByType(
							availableQueuesByType.QueueTypeId,
							filteredQueues,
							availableQueuesByType.CommonQueueTypeCode));
					}
				}

				yield return new KitchenOrderItemPreliminaryBalanceInfo
				{
					Id = item.Id,
					CookingPlace = item.CookingPlace,
					Name = item.Name,
					ProcessingStatus = item.ProcessingStatus,
					AvailableQueuesByType = filteredAvailableQueues
				};
			}
		}

		/// <summary>
		/// Статический готовить можно только на определенных местах приготовления, поэтому в первую очередь получаем очереди, которые готовят на местах приготовления, которые нам нужны, исключая исключенные места приготовления для очереди.
		/// </summary>
		/// <param name="itemsCookingData">Информация по позициям.</param>
		/// <param name="candidates">Кандидаты.</param>
		/// <param name="balanceDataSnapshot">Правила балансировки.</param>
		protected IEnumerable<KitchenOrderItemPreliminaryBalanceInfo> GetApplicableQueuesForOrderItems(
			IEnumerable<KitchenOrderItemBasicInfo> itemsCookingData,
			IEnumerable<Queue> candidates,
			BalanceDataSnapshot balanceDataSnapshot)
		{
			foreach (var item in itemsCookingData)
			{
				// A new set is built for each item. It starts from the types allowed for every
				// cooking place and adds the types of the item's own place. Names are compared
				// ignoring case.
				var allowedQueueTypes = new HashSet<string>(
					balanceDataSnapshot.QueueTypesWithAllEnabledCookingPlaces,
					StringComparer.OrdinalIgnoreCase);
				
				// Добавляем типы очередей для текущей позиции
				if (balanceDataSnapshot.QueueTypesByCookingPlaceIdMap.TryGetValue(item.CookingPlace, out var allowedTypes))
				{
					foreach (var type in allowedTypes)
					{
						allowedQueueTypes.Add(type);
					}
				}

				var filteredAvailableQueues = candidates
					.Where(queue =>
						allowedQueueTypes.Contains(queue.TypeId) &&
						!queue.RestrictedProductionPlaces.Contains(item.CookingPlace))
					.Select(queue => new QueueData(queue, balanceDataSnapshot.QueueGroupByQueueMap[queue].Code))
					.GroupBy(qd => qd.Queue.TypeId)
					.Select(g => new AvailableQueuesByType(g.Key, g, balanceDataSnapshot.CommonQueueTypeCodeByQueueTypeIdMap[g.Key]))
					.ToList();

				yield return new KitchenOrderItemPreliminaryBalanceInfo
				{
					Id = item.Id,
					CookingPlace = item.CookingPlace,
					ProcessingStatus = item.ProcessingStatus,
					Name = item.Name,
					AvailableQueuesByType = filteredAvailableQueues
				};
			}
		}

		/// <summary>
		/// Получает список типов очередей доступных для приготовления заказа.
		/// </summary>
		/// <param name="itemsCookingPlaces">Места приготовления для позиций заказа.</param>
		/// <param name="balanceDataSnapshot">Правила балансировки.</param>
		protected List<string> GetApplicableQueueTypeIds(
			IEnumerable<KitchenOrderItemBasicInfo> itemsCookingPlaces,
			BalanceDataSnapshot balanceDataSnapshot)
		{
			// The case-insensitive check only applies to added types. Duplicates already in
			// QueueTypesWithAllEnabledCookingPlaces are kept as they are.
			var applicableQueueTypeIds = new List<string>(balanceDataSnapshot.QueueTypesWithAllEnabledCookingPlaces);

			foreach (var item in itemsCookingPlaces)
			{
				if (!balanceDataSnapshot.QueueTypesByCookingPlaceIdMap.TryGetValue(item.CookingPlace, out var queueTypeIds))
					continue;
				
				foreach (var queueTypeId in queueTypeIds)
				{
					if (applicableQueueTypeIds.Any(id => string.Equals(id, queueTypeId, StringComparison.OrdinalIgnoreCase)))
						continue;
					
					applicableQueueTypeIds.Add(queueTypeId);
				}
			}

			return applicableQueueTypeIds;
		}

		/// <summary>
		/// Выполняет декремент уже использованных очередей назначения.
		/// </summary>
		/// <param name="queueByQueueTypes">Выбранные очереди назначения.</param>
		protected void DecrementQueueLoadForEachQueue(IEnumerable<QueueByQueueType> queueByQueueTypes)
		{
			foreach (var queueByQueueType in queueByQueueTypes)
			{
				DecrementQueueLoad(queueByQueueType.QueueData.Queue.Code);
			}
		}

		protected static bool OrderIsClosed(OrderStatus orderStatus)
		{
			// Deleted orders count as closed here too.
			return orderStatus == OrderStatus.Closed || orderStatus == OrderStatus.Deleted;
		}

		protected bool IsItemFinished(KitchenOrderItemInfo kitchenOrderCookingItem)
		{
			// Items are finished once they are processed or served.
			return kitchenOrderCookingItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed ||
				kitchenOrderCookingItem.ProcessingStatus == KitchenOrderItemProcessingStatus.Served;
		}

		/// <summary>
		/// Добавить заказ в локальный кеш.
		/// </summary>
		/// <param name="kitchenOrderId">Идентификатор заказа.</param>
		/// <param name="balanceResult">Результат балансировки.</param>
		private void AddOrderToLocalCache(Guid kitchenOrderId, IBalanceResult balanceResult)
		{
			BalanceResultByKitchenOrderIdMap[kitchenOrderId] = balanceResult;
		}

		/// <summary>
		/// Сохраняет данные по балансировке очередей для заказа.
		/// </summary>
		/// <param name="kitchenOrderId">Идентификатор заказа.</param>
		/// <param name="balanceResult">Результат балансировки очередей для заказа.</param>
		protected void SaveBalanceResultToDatabase(Guid kitchenOrderId, IBalanceResult balanceResult)
		{
			// Сохраняем результат
			_balanceResultRepository.AddOrUpdate(BalanceResult.Create(kitchenOrderId, balanceResult));
		}

		/// <summary>
		/// Для первой балансировки для каждой очереди назначения для позиции заказа
		/// нужно увеличить её загрузку.
		/// </summary>
		/// <param name="balanceResult">Результат балансировкии позиций заказа кухонным очередям.</param>
		/// <param name="previousLoadResult">Предыдущий результат балансировки заказа.</param>
		private void CalculateQueuesLoad(IBalanceResult balanceResult, IQueueLoadResult previousLoadResult = null)
		{
			// Worked example: new {5: 3} and previous {5: 1, 7: 2} give +2 increments on queue 5
			// and 2 decrements on queue 7. The load never goes below zero because
			// DecrementQueueLoad clamps it.
			var newLoads = balanceResult.GetQueueLoadResult().QueueLoadByCode;
			var previousLoads = previousLoadResult?.QueueLoadByCode ?? new Dictionary<int, int>();

			// Объединяем все очереди (новые и старые)
			var allQueues = newLoads.Keys.Union(previousLoads.Keys);

			foreach (var queueCode in allQueues)
			{
				newLoads.TryGetValue(queueCode, out var newCount);
				previousLoads.TryGetValue(queueCode, out var previousCount);

				var difference = newCount - previousCount;

				if (difference > 0)
				{
					for (int i = 0; i < difference; i++)
						IncrementQueueLoad(queueCode);
				}
				else if (difference < 0)
				{
					for (int i = 0; i < -difference; i++)
						DecrementQueueLoad(queueCode);
				}
			}
		}

		/// <summary>
		/// Получает сохранённый из кэша или базы результат балансировки для заказа.
		/// </summary>
		private IBalanceResult GetPreviousBalanceResult(Guid kitchenOrderId) =>
			BalanceResultByKitchenOrderIdMap.TryGetValue(kitchenOrderId, out var cached)
				? cached
				: _balanceResultRepository.Get(kitchenOrderId)?.GetBalanceResult();
	}
}
