/*
 * Lets the POS create this cash register type. CodeName ties stored settings to the factory, and
 * each Create call builds a new device instance for the given id and settings.
 */
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Devices;
using System;

namespace InjenicoTSM
{
    sealed class InjenicoTSMCashRegisterFactory : ICashRegisterFactory
    {
        public const string Code = "InjenicoTSM";

        public string CodeName => Code;

        public CashRegisterSettings DefaultSettings => InjenicoTSMCashRegisterSettings.CreateDefault();

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            return new InjenicoTSMCashRegister(deviceId, settings);
        }
    }
}
