/*
 * Registers the InjenicoTSM cash-register factory with the host and puts a toggle button on the
 * payment screen. The toggle state and the button id sit in static fields of InjenicoTSMPlugin,
 * and each click flips the state and then rewrites the caption and the checked flag together.
 */
using Resto.Front.Api;
using Resto.Front.Api.InjenicoTSM;
using InjenicoTSM.Core.Utils;

namespace InjenicoTSM.Core.Plugin
{
    interface IPlugin
    {
        void Install();
    }

    /// <summary>
    /// Плагин iiko Front: хост создаёт каждый такой класс и вызывает Install().
    /// </summary>
    interface IFrontPlugin : IPlugin { }

    sealed class CoreInjenicoTSMPlugin
    {
        public void Init(XmlSetting.Settings settings)
        {
            var operations = PluginContext.Operations;
            operations.RegisterCashRegisterFactory(new InjenicoTSMCashRegisterFactory());
            // Reset first so the flag agrees with the "Invoice OFF" caption and unchecked state
            // the button is created with.
            InjenicoTSMPlugin.buttonstate = false;
            InjenicoTSMPlugin.buttonid = operations.AddButtonToPaymentScreen("Invoice OFF", false, () =>
            {
                InjenicoTSMPlugin.buttonstate = !InjenicoTSMPlugin.buttonstate;

                string caption = InjenicoTSMPlugin.buttonstate ? "Invoice ON" : "Invoice OFF";
                operations.UpdatePaymentScreenButtonState(InjenicoTSMPlugin.buttonid, caption,
                    InjenicoTSMPlugin.buttonstate);
            });
            PluginContext.Log.Info("Plugin initialized.");
        }
    }
}
