/*
 * Immutable routing filter for order items, built only through CreateFrom from a
 * MainItemsPredicate config object. The production place is copied as is, while the preparation
 * and bump-to status code strings are turned into item processing statuses.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Helpers;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Config;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto.Routing.Predicates;

internal sealed class OrderItemPredicate
{
    public Guid ProductionPlaceCode { get; private set; }

    public KitchenOrderItemProcessingStatus? PreparationStatus { get; private set; }

    public KitchenOrderItemProcessingStatus? NextStatus { get; private set; }

    private OrderItemPredicate(
        Guid productionPlaceCode,
        KitchenOrderItemProcessingStatus? preparationStatus,
        KitchenOrderItemProcessingStatus? nextStatus)
    {
        ProductionPlaceCode = productionPlaceCode;
        PreparationStatus = preparationStatus;
        NextStatus = nextStatus;
    }

    /// <summary>
    /// The same conversion runs on both codes, so either one can end up null independently of the
    /// other.
    /// </summary>
    public static OrderItemPredicate CreateFrom(MainItemsPredicate mainItemsPredicate)
    {
        return new OrderItemPredicate(
            mainItemsPredicate.ProductionPlaceCode,
            ConvertToItemProcessingStatus(mainItemsPredicate.PreparationStatusCode),
            ConvertToItemProcessingStatus(mainItemsPredicate.BumpToStatusCode));
    }

    private static KitchenOrderItemProcessingStatus? ConvertToItemProcessingStatus(string code)
    {
        // A null or empty code gives null without reaching the helper, so an unset config code
        // stays null on the predicate.
        if (string.IsNullOrEmpty(code)) return null;
        return KitchenStatusHelper.GetPreparationItemStatusCode(code);
    }
}
