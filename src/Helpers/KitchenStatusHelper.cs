/*
 * Translates between the kitchen's text status codes and the plugin's status enums for items,
 * orders and order states. Item lookups know all four cooking stages, while the order-level
 * lookups treat only COOKING_4 as the cooking code. Unknown codes give null, and unknown states
 * give an empty name or the queued status.
 */
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Helpers;

internal static class KitchenStatusHelper
{
    private const string QueuedStatusName = "QUEUED";
    private const string ReadyForCookingStatusName = "READY_FOR_COOKING";
    private const string CookingStatusNameBase = "COOKING_";
    private const string Cooking1StatusName = "COOKING_1";
    private const string Cooking2StatusName = "COOKING_2";
    private const string Cooking3StatusName = "COOKING_3";
    private const string Cooking4StatusName = "COOKING_4";
    private const string CompletedStatusName = "COMPLETED";
    private const string ServedStatusName = "SERVED";

    /// <summary>
    /// Matching is exact and case-sensitive. QUEUED and READY_FOR_COOKING both map to
    /// PreparationQueued, so the two cannot be told apart afterwards. Any other code, including
    /// null, leaves the result null.
    /// </summary>
    public static KitchenOrderItemProcessingStatus? GetPreparationItemStatusCode(string preparationStatusCode)
    {
        KitchenOrderItemProcessingStatus? kitchenOrderItemProcessingStatus = null;
        switch (preparationStatusCode)
        {
            case QueuedStatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.PreparationQueued;
                break;
            case ReadyForCookingStatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.PreparationQueued;
                break;
            case Cooking1StatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.PreparationCooking1;
                break;
            case Cooking2StatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.PreparationCooking2;
                break;
            case Cooking3StatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.PreparationCooking3;
                break;
            case Cooking4StatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.PreparationCooking4;
                break;
            case CompletedStatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.Ready;
                break;
            case ServedStatusName:
                kitchenOrderItemProcessingStatus = KitchenOrderItemProcessingStatus.Served;
                break;
        }

        return kitchenOrderItemProcessingStatus;
    }

    public static int? GetPreparationOrderStatusCode(string preparationStatusCode)
    {
        // Numbers the five order codes 0 to 4 in the order listed, so COOKING_4 gives 2. COOKING_2
        // is not an order code and gives null.
        return preparationStatusCode switch
        {
            QueuedStatusName => 0,
            ReadyForCookingStatusName => 1,
            Cooking4StatusName => 2,
            CompletedStatusName => 3,
            ServedStatusName => 4,
            _ => null
        };
    }

    public static string GetOrderStatusName(KitchenOrderState state)
    {
        // COOKING_4 stands for the whole Cooking state. Any state outside the five listed gives an
        // empty string.
        return state switch
        {
            KitchenOrderState.Queued => QueuedStatusName,
            KitchenOrderState.ReadyForCooking => ReadyForCookingStatusName,
            KitchenOrderState.Cooking => Cooking4StatusName,
            KitchenOrderState.Completed => CompletedStatusName,
            KitchenOrderState.Served => ServedStatusName,
            _ => string.Empty
        };
    }

    public static KitchenOrderProcessingStatus GetKitchenOrderProcessingStatus(KitchenOrderState state)
    {
        // Queued and ReadyForCooking both collapse to PreparationQueued, and so does any state not
        // listed.
        return state switch
        {
            KitchenOrderState.Queued => KitchenOrderProcessingStatus.PreparationQueued,
            KitchenOrderState.ReadyForCooking => KitchenOrderProcessingStatus.PreparationQueued,
            KitchenOrderState.Cooking => KitchenOrderProcessingStatus.PreparationCooking,
            KitchenOrderState.Completed => KitchenOrderProcessingStatus.Ready,
            KitchenOrderState.Served => KitchenOrderProcessingStatus.Served,
            _ => KitchenOrderProcessingStatus.PreparationQueued
        };
    }

    public static KitchenOrderState? ConvertToKitchenOrderState(string statusCode)
    {
        // The inverse of GetOrderStatusName for the five named states, so turning a state into its
        // name and back returns the same state. Other codes, such as COOKING_1, give null.
        return statusCode switch
        {
            QueuedStatusName => KitchenOrderState.Queued,
            ReadyForCookingStatusName => KitchenOrderState.ReadyForCooking,
            Cooking4StatusName => KitchenOrderState.Cooking,
            CompletedStatusName => KitchenOrderState.Completed,
            ServedStatusName => KitchenOrderState.Served,
            _ => null
        };
    }
}
