/*
 * Immutable snapshot of one kitchen order line. Every value is set once through the constructor
 * and read through get-only properties. Modifier rows can point to their parent line through
 * ParentId, and IsVisible is worked out from the modifier and separate flags.
 */
using System;
using Brarovo.Front.Api.Data.Kitchen;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Dto;

public sealed class KitchenOrderItem
{
    public Guid Id { get; }

    public Guid? ParentId { get; }

    public string ProductName { get; }

    public Guid ProductId { get; }

    public KitchenOrderItemProcessingStatus ProcessingStatus { get; }

    public Guid CookingPlaceId { get; }

    public decimal Amount { get; }

    public bool Deleted { get; }

    public bool IsModifier { get; }
    
    public bool AmountIndependentOfParentAmount { get; }
    
    public bool IsSeparate { get; }

    /// <summary>
    /// True for every non-modifier line. A modifier counts only when IsSeparate is set: for
    /// example, IsModifier true with IsSeparate false gives false.
    /// </summary>
    public bool IsVisible => !IsModifier || IsSeparate;

    public KitchenOrderItem(
        Guid id,
        Guid? parentId,
        string productName,
        Guid productId,
        KitchenOrderItemProcessingStatus processingStatus,
        Guid cookingPlaceId,
        decimal amount,
        bool deleted,
        bool isModifier,
        bool amountIndependentOfParentAmount,
        bool isSeparate)
    {
        Id = id;
        ParentId = parentId;
        ProductName = productName;
        ProductId = productId;
        ProcessingStatus = processingStatus;
        CookingPlaceId = cookingPlaceId;
        Amount = amount;
        Deleted = deleted;
        IsModifier = isModifier;
        AmountIndependentOfParentAmount = amountIndependentOfParentAmount;
        IsSeparate = isSeparate;
    }
}
