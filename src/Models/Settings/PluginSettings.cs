/*
 * Holds the plugin's configuration: its name, the balancing mode and per-queue balancing
 * parameters, template paths, timeouts and intervals, log level, data lifetime, cache clearing
 * time and a group of Kou options. Every value comes in through the single constructor and is
 * stored as given, with no validation or defaults. Apart from UpdateClearingInterval, which
 * replaces ClearingIntervalSec, nothing can change after construction.
 */
namespace Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings
{
    public sealed class PluginSettings
    {
        public string PluginName { get; private set; }
        public Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.BalancingMode BalancingMode { get; private set; }
        public System.Collections.Generic.IReadOnlyCollection<Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings.BalancingParameters> BalancingParameters { get; private set; }
        public string SpecialGrillTemplatePath { get; private set; }
        public string PickListTemplatePath { get; private set; }
        public int ClearTimeoutSec { get; private set; }
        public bool UseReceiptTemplate { get; private set; }
        public bool UsePreview3 { get; private set; }
        public bool IsEnabled { get; private set; }
        public int ClearingIntervalSec { get; private set; }
        public Microsoft.Extensions.Logging.LogLevel LogLevel { get; private set; }
        public Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings.CacheClearingSettings CacheClearingSettings { get; private set; }
        public int DataTtlHours { get; private set; }
        public bool KouEnabled { get; private set; }
        /// <summary>
        /// The Kou values from here down have getters only, unlike the private-set properties
        /// above. They can be assigned solely in the constructor, even from inside this class.
        /// </summary>
        public string KouEmployeeMealsPaymentTypeName { get; }
        public int KouComboExpirationTimeoutInMinutes { get; }
        public string KouComboServiceUrl { get; }
        public string KouCrmId { get; }
        public string KouPassword { get; }
        /// <summary>
        /// The parameter order differs from the property order: clearingIntervalSec comes before
        /// isEnabled, and dataTtlHours before cacheClearingSettings. Callers passing arguments by
        /// position must follow the parameter list.
        /// </summary>
        public PluginSettings(string pluginName, Brarovo.Front.Api.KdsBalancerPlugin.Models.Enums.BalancingMode balancingMode, System.Collections.Generic.IReadOnlyCollection<Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings.BalancingParameters> balancingParameters, string specialGrillTemplatePath, string pickListTemplatePath, int clearTimeoutSec, bool useReceiptTemplate, bool usePreview3, int clearingIntervalSec, bool isEnabled, Microsoft.Extensions.Logging.LogLevel logLevel, int dataTtlHours, Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings.CacheClearingSettings cacheClearingSettings, bool kouEnabled, string kouEmployeeMealsPaymentTypeName, int kouComboExpirationTimeoutInMinutes, string kouComboServiceUrl, string kouCrmId, string kouPassword)
        {
            PluginName = pluginName;
            BalancingMode = balancingMode;
            BalancingParameters = balancingParameters;
            SpecialGrillTemplatePath = specialGrillTemplatePath;
            PickListTemplatePath = pickListTemplatePath;
            ClearTimeoutSec = clearTimeoutSec;
            UseReceiptTemplate = useReceiptTemplate;
            UsePreview3 = usePreview3;
            ClearingIntervalSec = clearingIntervalSec;
            IsEnabled = isEnabled;
            LogLevel = logLevel;
            DataTtlHours = dataTtlHours;
            CacheClearingSettings = cacheClearingSettings;
            KouEnabled = kouEnabled;
            KouEmployeeMealsPaymentTypeName = kouEmployeeMealsPaymentTypeName;
            KouComboExpirationTimeoutInMinutes = kouComboExpirationTimeoutInMinutes;
            KouComboServiceUrl = kouComboServiceUrl;
            KouCrmId = kouCrmId;
            KouPassword = kouPassword;
        }
        /// <summary>
        /// Replaces only ClearingIntervalSec, with any int including zero or a negative value; no
        /// other setting has a mutator.
        /// </summary>
        public void UpdateClearingInterval(int clearingIntervalSec)
        {
            ClearingIntervalSec = clearingIntervalSec;
        }
    }
}
