/*
 * Wraps a device's CashRegisterSettings and reads its custom entries by name. CreateDefault builds
 * the list those accessors expect. Each property searches the list again on every access, so it
 * reflects the list's current contents.
 */
using Resto.Front.Api.Data.Device.Settings;
using System.Linq;

namespace InjenicoTSM
{
    /// <summary>
    /// Настройки устройства, хранимые в его CustomSettings.
    /// </summary>
    sealed class InjenicoTSMCashRegisterSettings
    {
        public readonly CashRegisterSettings deviceSettings;

        public InjenicoTSMCashRegisterSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }

        /// <summary>
        /// nameof makes the stored Name equal to the property name. Renaming a property therefore
        /// changes the key, and settings saved under the old name no longer match.
        /// </summary>
        public DeviceStringSetting IPSetting => Get<DeviceStringSetting>(nameof(IPSetting));
        public DeviceNumberSetting PortSetting => Get<DeviceNumberSetting>(nameof(PortSetting));
        public DeviceBooleanSetting EDM_BooleanSetting => Get<DeviceBooleanSetting>(nameof(EDM_BooleanSetting));
        public DeviceStringSetting EDM_UrlSetting => Get<DeviceStringSetting>(nameof(EDM_UrlSetting));
        public DeviceBooleanSetting PrintDisplayTransactionLogs_Setting => Get<DeviceBooleanSetting>(nameof(PrintDisplayTransactionLogs_Setting));
        public DeviceBooleanSetting PaymentApplicationsAutoSelect_Setting => Get<DeviceBooleanSetting>(nameof(PaymentApplicationsAutoSelect_Setting));

        /// <summary>
        /// First throws InvalidOperationException when no entry has the name. The cast throws
        /// InvalidCastException when the entry's type differs. So settings that lack an entry
        /// created by CreateDefault make that accessor fail.
        /// </summary>
        private T Get<T>(string name) where T : DeviceSetting => (T)deviceSettings.Settings.First(s => s.Name == name);

        /// <summary>
        /// Настройки по умолчанию; IP 192.168.1.1 значит «не задан».
        /// </summary>
        public static CashRegisterSettings CreateDefault()
        {
            // The code comes from the factory constant, so the settings and the factory's CodeName
            // stay equal.
            var settings = new CashRegisterSettings { Code = InjenicoTSMCashRegisterFactory.Code };
            // Each Name here must match an accessor's nameof key, because Get finds entries only
            // by Name.
            settings.Settings.AddRange(new DeviceSetting[]
            {
                new DeviceStringSetting { Name = nameof(IPSetting), Label = "IP", Value = "192.168.1.1" },
                new DeviceNumberSetting { Name = nameof(PortSetting), Label = "Port", Value = 7500 },
                new DeviceBooleanSetting { Name = nameof(EDM_BooleanSetting), Label = "E-Archive (EDM)", Value = false },
                new DeviceStringSetting { Name = nameof(EDM_UrlSetting), Label = "EDM URL", Value = "" },
                new DeviceBooleanSetting { Name = nameof(PrintDisplayTransactionLogs_Setting), Label = "Show transaction logs", Value = false },
                new DeviceBooleanSetting { Name = nameof(PaymentApplicationsAutoSelect_Setting), Label = "Payment applications auto select", Value = true },
            });
            return settings;
        }
    }
}
