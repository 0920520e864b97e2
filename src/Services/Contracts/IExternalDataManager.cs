/*
 * Declares three groups of operations: writes of the plugin's data and state entries on a kitchen
 * order, separately or together, reads of them back as a string or a typed object, and outbound
 * notifications, each offered as a raw string or a generic TData. Readers take either the kitchen
 * order itself or only its id.
 */
using System;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;

/// <summary>
/// Reads and writes the plugin's own external data and state on kitchen orders, and sends the
/// plugin's external notifications.
/// </summary>
internal interface IExternalDataManager
{
    /// <summary>
    /// Generic writers require TData to have a parameterless constructor, matching the constraint
    /// on the typed readers.
    /// </summary>
    void AddOrUpdateKitchenOrderState<TData>(IKitchenOrder kitchenOrder, TData data) where TData : new();

    void AddOrUpdateKitchenOrderState(IKitchenOrder kitchenOrder, string data);

    void SaveKitchenOrderData<TData>(IKitchenOrder kitchenOrder, TData data) where TData : new();

    void SendKitchenOrderNotification(string data);

    bool TrySendKitchenOrderNotification(string data);

    void SendBatchTerminalStatusChangeNotification(string data);

    void SendKitchenOrderNotification<TData>(TData data);

    bool TrySendKitchenOrderNotification<TData>(TData data);

    void SaveKitchenOrderData(IKitchenOrder kitchenOrder, string data);

    void SaveKitchenOrderState(IKitchenOrder kitchenOrder, string state);

    void SaveKitchenOrderDataAndState(IKitchenOrder kitchenOrder, string data, string state);

    /// <summary>
    /// When omitted, callingMethod is filled by the compiler with the caller's member name, so
    /// callers pass nothing; dataType picks the data entry by default or the state entry.
    /// </summary>
    TData? GetKitchenOrderData<TData>(Guid kitchenOrderId, ExternalDataType dataType = ExternalDataType.Data, [CallerMemberName] string? callingMethod = "") where TData : new();

    /// <summary>
    /// The result is nullable, so callers must handle an absent value; internalOnly defaults to
    /// false here but to true in GetDateShown.
    /// </summary>
    TData? GetKitchenOrderData<TData>(IKitchenOrder kitchenOrder, ExternalDataType dataType = ExternalDataType.Data, bool internalOnly = false, [CallerMemberName] string? callingMethod = "") where TData : new();

    string? GetKitchenOrderDataString(IKitchenOrder kitchenOrder, ExternalDataType dataType = ExternalDataType.Data, bool internalOnly = false, [CallerMemberName] string? callingMethod = "");

    bool IsSkipCar(Guid kitchenOrderId, [CallerMemberName] string? callingMethod = "");

    DateTime? GetDateShown(IKitchenOrder kitchenOrder, bool internalOnly = true);

    string GetCashRegisterNumber(IKitchenOrder kitchenOrder);

    void FillMiniOrbBumpData(IKitchenOrder kitchenOrder);

    bool GetIsParked(Guid kitchenOrderId, [CallerMemberName] string? callingMethod = "");

    bool GetSkipForward(Guid kitchenOrderId, [CallerMemberName] string? callingMethod = "");
}
