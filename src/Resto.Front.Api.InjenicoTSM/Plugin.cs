/*
 * Every call goes through PluginContext, so its Log, and for the Log_Mess_* methods its
 * Operations, must be set before any message is written.
 */
using Resto.Front.Api;

namespace InjenicoTSM
{
    /// <summary>
    /// Журнал плагина; Log_Mess_* ещё и показывают сообщение кассиру.
    /// </summary>
    static class Plugin
    {
        const string Source = "InjenicoTSM";

        public static void Log_Info(string message) => PluginContext.Log.Info(message);

        public static void Log_Warn(string message) => PluginContext.Log.Warn(message);

        public static void Log_Error(string message) => PluginContext.Log.Error(message);

        public static void Log_Mess_Info(string message)
        {
            Log_Info(message);
            PluginContext.Operations.AddNotificationMessage(message, Source);
        }

        public static void Log_Mess_Warn(string message)
        {
            Log_Warn(message);
            PluginContext.Operations.AddWarningMessage(message, Source);
        }

        public static void Log_Mess_Error(string message)
        {
            Log_Error(message);
            // Errors always reach the log, but they reach the screen only while
            // InjenicoTSMCashRegister.errorshow is true.
            if (InjenicoTSMCashRegister.errorshow)
                PluginContext.Operations.AddErrorMessage(message, Source);
        }
    }
}
