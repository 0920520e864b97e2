/*
 * Builds a KitchenOrderUpdaterContext from an order, its kitchen order and the order's external
 * data. Null arguments throw ArgumentNullException. If reading the external data throws, two
 * warnings are logged and the context gets an empty dictionary, so the caller still continues.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Context;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services
{
    public class KitchenOrderUpdaterContextFactory : IKitchenOrderUpdaterContextFactory
    {
        private ILog _log;

        /// <summary>
        /// Ctor
        /// </summary>
        public KitchenOrderUpdaterContextFactory(ILog log) => _log = log;

        /// <inheritdoc />
        public KitchenOrderUpdaterContext CreateInstance(IOrder order, IKitchenOrder kitchenOrder)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }
            if (kitchenOrder == null)
            {
                throw new ArgumentNullException(nameof(kitchenOrder));
            }

            // Starts out empty so the context never receives null. When the read fails,
            // KitchenOrderUpdaterService sees Any() as false and skips every external-data copy.
            IReadOnlyDictionary<string, string> allExternalData = new Dictionary<string, string>();
            try
            {
                allExternalData = order.GetOrderAllExternalData(false);
            }
            catch (Exception ex)
            {
                _log.WarnFormat("Failed to get order external data for order with {0} id {1}", order.Number, order.Id);
                // The first warning names the order by number and id, and this one carries the
                // full exception text.
                _log.Warn(ex.ToString());
            }

            return new KitchenOrderUpdaterContext(order, kitchenOrder, allExternalData);
        }
    }
}
