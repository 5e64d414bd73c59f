/*
 * Logs start-up, initialises the plugin settings and, when they report the plugin as enabled,
 * passes a newly built XmlSetting.Settings object to a new CoreInjenicoTSMPlugin's Init.
 */
using InjenicoTSM.Core.Plugin;
using InjenicoTSM.Core.Utils;

namespace Resto.Front.Api.InjenicoTSM
{
    sealed class InjenicoTSMPlugin : IFrontPlugin
    {
        public static bool buttonstate;
        public static System.Guid buttonid;

        void IPlugin.Install()
        {
            PluginContext.Log.Info("Start Plugin.");

            PluginSettings.Initialize();

            if (!PluginSettings.PluginEnabled)
            {
                PluginContext.Log.Info("Disable Plugin.");
                // Returning here means Install never creates or initialises the core plugin.
                return;
            }

            XmlSetting.Settings init = new XmlSetting.Settings();
            new CoreInjenicoTSMPlugin().Init(init);
        }
    }
}
