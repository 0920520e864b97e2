/*
 * Stores and reads per-kitchen-order plugin data through the plugin context service, and sends
 * notifications through it. Typed values are turned into JSON with Newtonsoft before they are
 * written, and parsed back after they are read. Order data and order state are held under two keys
 * built from one shared prefix, and notifications also go out under the data key. Reads look in
 * the order's own ExternalData dictionary first and ask the service only when that gives nothing.
 * A few fixed keys cover the shown date, skip flags, parking and the mini-orb bump timing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums;
using Newtonsoft.Json;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services;

internal sealed class ExternalDataManager : IExternalDataManager
{
    private const string ExternalDataKeyBase = "Brarovo.Front.Api.KDSBalancePlugin";
    private const string MiniOrbTimeTotal = "MINIORB_TIME";
    /// <summary>
    /// Unlike the two derived keys, this key and MiniOrbTimeTotal are used without the
    /// ExternalDataKeyBase prefix.
    /// </summary>
    private const string MiniOrbDateTimeBump = "MiniOrbDateTimeBump";
    private const string BatchTerminalStatusChangeNotification = "BatchTerminalStatusChangeNotification";

    private readonly IPluginLogger _logger;
    private readonly IPluginContextService _pluginContextService;
    private readonly string _stateKey;
    private readonly string _dataKey;

    public ExternalDataManager(IPluginLogger logger, IPluginContextService pluginContextService)
    {
        CheckThat.IsNotNull(logger, nameof(logger));
        CheckThat.IsNotNull(pluginContextService, nameof(pluginContextService));
        _logger = logger;
        // The keys come out as "<base>.States" and "<base>.Data". Every state read or write and
        // every data read or write in this class goes through one of these two strings.
        _stateKey = $"{ExternalDataKeyBase}.States";
        _dataKey = $"{ExternalDataKeyBase}.Data";
        _pluginContextService = pluginContextService;
    }

    #region Public methods

    public void AddOrUpdateKitchenOrderState<TData>(IKitchenOrder kitchenOrder, TData data) where TData : new()
    {
        // SerializeData returns null when data is null or serialization fails, and it has already
        // logged the error. The write is then skipped with no signal to the caller.
        string serializedData = SerializeData(kitchenOrder, data);
        if (string.IsNullOrEmpty(serializedData))
        {
            return;
        }
        AddOrUpdateKitchenOrderState(kitchenOrder, serializedData);
    }

    public void AddOrUpdateKitchenOrderState(IKitchenOrder kitchenOrder, string data)
    {
        ExternalDataItem externalDataItem = new(data, true);
        _pluginContextService.AddOrUpdateKitchenOrderExternalData(kitchenOrder, _stateKey, externalDataItem);
    }

    public void SaveKitchenOrderData<TData>(IKitchenOrder kitchenOrder, TData data) where TData : new()
    {
        string serializedData = SerializeData(kitchenOrder, data);
        if (string.IsNullOrEmpty(serializedData))
        {
            return;
        }
        SaveKitchenOrderData(kitchenOrder, serializedData);
    }

    public void SendKitchenOrderNotification(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }
        // Order notifications use the same key that order data is stored under.
        _pluginContextService.InvokeExternalNotification(_dataKey, data);
    }

    public bool TrySendKitchenOrderNotification(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return false;
        }
        return _pluginContextService.TryInvokeExternalNotification(_dataKey, data);
    }

    public void SendBatchTerminalStatusChangeNotification(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return;
        }
        _pluginContextService.InvokeExternalNotification(BatchTerminalStatusChangeNotification, data);
    }

    public void SendKitchenOrderNotification<TData>(TData data)
    {
        if (data is null)
        {
            return;
        }
        // Serialization exceptions are not caught here and reach the caller. The Try overload
        // below catches them and returns false instead.
        string serializedData = JsonConvert.SerializeObject(data);
        SendKitchenOrderNotification(serializedData);
    }

    public bool TrySendKitchenOrderNotification<TData>(TData data)
    {
        if (data is null)
        {
            return false;
        }
        string serializedData;
        try
        {
            serializedData = JsonConvert.SerializeObject(data);
        }
        catch
        {
            return false;
        }
        return TrySendKitchenOrderNotification(serializedData);
    }

    public void SaveKitchenOrderData(IKitchenOrder kitchenOrder, string data)
    {
        ExternalDataItem externalDataItem = new(data, true);
        _pluginContextService.AddOrUpdateKitchenOrderExternalData(kitchenOrder, _dataKey, externalDataItem);
    }
        
    public void SaveKitchenOrderState(IKitchenOrder kitchenOrder, string state)
    {
        ExternalDataItem externalDataItem = new(state, true);
        // This writes to the same state key as the string overload of
        // AddOrUpdateKitchenOrderState.
        _pluginContextService.AddOrUpdateKitchenOrderExternalData(kitchenOrder, _stateKey, externalDataItem);
    }

    public void SaveKitchenOrderDataAndState(IKitchenOrder kitchenOrder, string data, string state)
    {
        // Both keys go to the service in a single ComplexAddOrUpdate call rather than two separate
        // writes.
        Dictionary<string, ExternalDataItem> values = new()
        {
            { _dataKey, new ExternalDataItem(data, true) },
            { _stateKey, new ExternalDataItem(state, true) }
        };
        _pluginContextService.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(kitchenOrder, values);
    }

    public TData? GetKitchenOrderData<TData>(Guid kitchenOrderId, ExternalDataType dataType = ExternalDataType.Data, [CallerMemberName] string? callingMethod = "") where TData : new()
    {
        // For the Guid overload there is no order object, so the lookup goes straight to the
        // service and never checks a local dictionary.
        string key = SelectKey(dataType);
        string? data = GetExternalDataByKey(kitchenOrderId, key, callingMethod);
        if (string.IsNullOrEmpty(data))
        {
            return default;
        }
        // Deserialization failures are logged and give default. JSON "null" also gives default.
        return DeserializeData<TData>(data);
    }

    public TData? GetKitchenOrderData<TData>(IKitchenOrder kitchenOrder, ExternalDataType dataType = ExternalDataType.Data, bool internalOnly = false, [CallerMemberName] string? callingMethod = "") where TData : new()
    {
        string? data = GetKitchenOrderDataString(kitchenOrder, dataType, internalOnly, callingMethod);
        if (string.IsNullOrEmpty(data))
        {
            return default;
        }
        return DeserializeData<TData>(data);
    }

    public string? GetKitchenOrderDataString(IKitchenOrder kitchenOrder, ExternalDataType dataType = ExternalDataType.Data, bool internalOnly = false, [CallerMemberName] string? callingMethod = "")
    {
        string key = SelectKey(dataType);
        string? data = null;
        // The pattern check is false for both a null dictionary and an empty one. This guard
        // protects GetInternalDataString, which dereferences ExternalData without checking it.
        if (kitchenOrder.ExternalData is { Count: not 0 })
        {
            data = GetInternalDataString(kitchenOrder, key);
        }
            
        // With internalOnly set, a missing local value returns null and the service is never
        // asked.
        if (internalOnly)
        {
            return data;
        }

        // The service fallback runs both when the key is absent locally and when it is present
        // with an empty value.
        if (string.IsNullOrEmpty(data))
        {
            data = GetExternalDataByKey(kitchenOrder, key, callingMethod);
        }
        return data;
    }

    public bool IsSkipCar(Guid kitchenOrderId, [CallerMemberName] string? callingMethod = "")
    {
        // Any non-empty stored value counts as true, including a value such as "false".
        string? data = GetExternalDataByKey(kitchenOrderId, "IsSkipCarKey", callingMethod);
        return !string.IsNullOrEmpty(data);
    }

    /// <summary>
    /// Unlike the other readers, internalOnly defaults to true here, so by default only the order's
    /// own dictionary is searched.
    /// </summary>
    public DateTime? GetDateShown(IKitchenOrder kitchenOrder, bool internalOnly = true)
    {
        string? dateShown = null;
        if (kitchenOrder.ExternalData is { Count: not 0 })
        {
            dateShown = GetInternalDataString(kitchenOrder, "DATE_SHOWN");
        }

        if (!internalOnly && string.IsNullOrEmpty(dateShown))
        {
            dateShown = GetExternalDataByKey(kitchenOrder, "DATE_SHOWN", string.Empty);
        }
        
        if (string.IsNullOrEmpty(dateShown))
        {
            return null;
        }

        // TryParse uses the current culture. A stored value that does not parse gives null, the
        // same result as a missing one.
        if (!DateTime.TryParse(dateShown, out DateTime result))
        {
            return null;
        }

        return result;
    }
        
    public string GetCashRegisterNumber(IKitchenOrder kitchenOrder)
    {
        // The null-forgiving operator only silences the compiler warning. A missing value still
        // comes back as null.
        return _pluginContextService.TryGetKitchenOrderExternalDataByKey(kitchenOrder, "ORDER_CASH_NUMBER")!;
    }

    public void FillMiniOrbBumpData(IKitchenOrder kitchenOrder)
    {
        DateTime bumpDate = DateTime.Now;
        // The total time is reset to "0", and the bump moment is stored as local time in
        // round-trip ("O") format. Both values are written in one call.
        ExternalDataItem miniOrbTotalTime = new(0.ToString(), true);
        ExternalDataItem miniOrbBumpData = new(bumpDate.ToString("O"), true);
        Dictionary<string, ExternalDataItem> values = new()
        {
            { MiniOrbTimeTotal, miniOrbTotalTime },
            { MiniOrbDateTimeBump, miniOrbBumpData }
        };
        _pluginContextService.ComplexAddOrUpdateKitchenOrderAndItemsExternalData(kitchenOrder, values);
    }

    public bool GetIsParked(Guid kitchenOrderId, [CallerMemberName] string? callingMethod = "")
    {
        string? data = GetExternalDataByKey(kitchenOrderId, "ParkingTime", callingMethod);
        // As with IsSkipCar, any non-empty ParkingTime value means the order is parked.
        return !string.IsNullOrEmpty(data);
    }

    public bool GetSkipForward(Guid kitchenOrderId, [CallerMemberName] string? callingMethod = "")
    {
        string? data = GetExternalDataByKey(kitchenOrderId, "SkipForward", callingMethod);
        // Only a value that bool.TryParse accepts as true, such as "True" or "true", yields true.
        // Missing, empty or other text such as "yes" yields false.
        return bool.TryParse(data, out bool result) && result;
    }

    #endregion

    #region Private methods

    private string? SerializeData<TData>(IKitchenOrder kitchenOrder, TData data) where TData : new()
    {
        try
        {
            // Throwing inside the try sends a null input down the same log-and-return-null path as
            // a serializer failure.
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            return JsonConvert.SerializeObject(data);
        }
        catch
        {
            _logger.Error($"Cannot serialize external data value for kitchen order [{kitchenOrder.Id}] from type [{typeof(TData).Name}]");
            return null;
        }
    }

    private TData? DeserializeData<TData>(string value) where TData : new()
    {
        try
        {
            return JsonConvert.DeserializeObject<TData>(value);
        }
        catch
        {
            // The raw stored value is written into the log so the failing input can be seen.
            _logger.Error($"Cannot parse kitchen order's external data into type [{typeof(TData).Name}]: {value}");
            return default;
        }
    }

    private string? SelectKey(ExternalDataType dataType)
    {
        // An ExternalDataType value other than Data or State leaves the key null.
        string? key = null;
        switch (dataType)
        {
            case ExternalDataType.Data:
                key = _dataKey;
                break;
            case ExternalDataType.State:
                key = _stateKey;
                break;
        }
        return key;
    }

    private string? GetInternalDataString(IKitchenOrder kitchenOrder, string key)
    {
        if (!kitchenOrder.ExternalData.TryGetValue(key, out ExternalDataItem? result))
        {
            return null;
        }
        // The null-conditional covers a key that is present but mapped to a null item.
        return result?.Value;
    }

    private string? GetExternalDataByKey(Guid kitchenOrderId, string key, string? callingMethod)
    {
        return _pluginContextService.TryGetKitchenOrderExternalDataByKey(kitchenOrderId, key);
    }

    private string? GetExternalDataByKey(IKitchenOrder kitchenOrder, string key, string? callingMethod)
    {
        return _pluginContextService.TryGetKitchenOrderExternalDataByKey(kitchenOrder, key);
    }

    #endregion

}
