using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing.Predicates;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    /// <summary>
    /// Часть роутера, которая вычисляет маршрутизацию заказа для одного терминала
    /// </summary>
    internal sealed partial class TerminalRouter
    {
        /// <summary>
        /// Вычисляет маршрутизацию заказа для терминала
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderContext">Контекст заказа</param>
        /// <param name="queueContext">Очереди заказа после балансировки</param>
        /// <param name="logPrefix">Префикс сообщения в журнале</param>
        /// <returns>Данные маршрутизации или null, если заказ не попадает на терминал</returns>
        private TerminalRoutingInfo GetTerminalRouting(
            Terminal terminal,
            OrderContext orderContext,
            QueueContext queueContext,
            string logPrefix)
        {
            // Terminals holds only terminals with an orders predicate, but the settings may be
            // swapped in between, so a missing predicate means the terminal gets nothing.
            var predicate = _settings.GetOrderPredicate(terminal.Code);
            if (predicate == null)
            {
                _logger.Information($"{logPrefix} No order predicate for terminal [{terminal.Code}]. Skip terminal.");
                return null;
            }

            // One payment of a type hidden on this terminal hides the whole order there, whatever
            // the other payments are.
            if (HasInvisiblePayment(terminal, orderContext))
            {
                _logger.Information($"{logPrefix} Order has payment invisible on terminal [{terminal.Code}]. Skip terminal.");
                return null;
            }

            // The queue check asks whether the queue last published for the order
            // (orderContext.QueueCode, -1 before the first publication) is still one of the queues
            // it was balanced to now; the published "queue" is only the first of them.
            var queueCodes = queueContext.QueuesByQueueTypes.Select(queue => queue.QueueData.Queue.Code).ToArray();
            if (!ShouldBeShownOnTerminal(predicate, orderContext, queueCodes))
            {
                return null;
            }

            // A terminal with shown queue codes gets only the orders balanced to one of them.
            if (predicate.QueueCodes.Count > 0 && !queueCodes.Any(predicate.QueueCodes.Contains))
            {
                return null;
            }

            // The rules stay those of the configured terminal; only the code may be its backup's.
            // A null code means an active terminal whose OrderIds do not list this order.
            var (terminalCode, offline) = GetTerminalCode(terminal, orderContext.KitchenOrderId);
            if (terminalCode == null)
            {
                _logger.Information($"{logPrefix} Order is not available on terminal [{terminal.Code}]. Skip terminal.");
                return null;
            }

            // The same payment rules decide both the order's and the items' next statuses.
            var allowNextStatusTransition = AllowNextStatusTransition(terminal, orderContext);
            var nextStatus = GetNextStatus(predicate, orderContext, allowNextStatusTransition);

            // Null when no payment of the order has a view mode configured for this terminal.
            var viewMode = _settings.GetFirstPaymentViewMode(terminal.Code, orderContext.PaymentTypeIds);

            // A terminal without item predicates routes no items, only the order itself.
            var itemsRouting = _settings.HasItemPredicates(terminal.Code)
                ? GetItemsRouting(terminal, orderContext, allowNextStatusTransition, logPrefix)
                : new List<OrderItemRoutingInfo>();

            _logger.Information($"{logPrefix} Route order on terminal [{terminalCode}] " +
                $"(configured terminal [{terminal.Code}], offline [{offline}]). " +
                $"Next order status [{nextStatus}], view mode [{viewMode}], routed items [{itemsRouting.Count}].");

            return new TerminalRoutingInfo(terminalCode, nextStatus, viewMode, itemsRouting, offline);
        }

        /// <summary>
        /// Проверяет, оплачен ли заказ типом оплаты, скрытым на терминале
        /// </summary>
        /// <param name="terminal">Данные терминала</param>
        /// <param name="orderContext">Контекст заказа</param>
        /// <returns>True, если хотя бы одна оплата заказа скрыта на терминале</returns>
        private bool HasInvisiblePayment(Terminal terminal, OrderContext orderContext)
        {
            var invisiblePayments = _settings.GetInvisiblePayments(terminal.Code);
            if (invisiblePayments.Count == 0)
            {
                return false;
            }

            return orderContext.PaymentTypeIds.Any(paymentTypeId => invisiblePayments.Contains(paymentTypeId));
        }
    }
}
