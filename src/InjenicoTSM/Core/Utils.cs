/*
 * Loads the plug-in's XML settings file, writing a default one (PluginEnabled true) when the file
 * is missing. PluginSettings.Initialize reads it from the folder of the plug-in assembly and must
 * run before PluginEnabled is read, since that property holds false until then.
 */
using System.IO;
using System.Xml.Serialization;

namespace InjenicoTSM.Core.Utils
{
    public static class XmlSetting
    {
        /// <summary>
        /// Данные файла настроек плагина.
        /// </summary>
        public class Settings
        {
            public bool PluginEnabled = true;
        }

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Settings));

        /// <summary>
        /// Читает файл настроек; если его нет, записывает настройки по умолчанию.
        /// </summary>
        public static Settings Load(string path)
        {
            // A missing file is first filled with a default Settings, so the read below always
            // finds a file to deserialize and the defaults stay on disk afterwards.
            if (!File.Exists(path))
            {
                using (var stream = File.Create(path))
                    serializer.Serialize(stream, new Settings());
            }
            using (var stream = File.OpenRead(path))
                return (Settings)serializer.Deserialize(stream);
        }
    }

    static class PluginSettings
    {
        public static bool PluginEnabled { get; private set; }

        public static void Initialize()
        {
            // Assembly.Location is the DLL path, so the settings file is looked for, and created
            // if absent, beside the plug-in itself.
            var folder = Path.GetDirectoryName(typeof(PluginSettings).Assembly.Location);
            PluginEnabled = XmlSetting.Load(Path.Combine(folder, "InjenicoTSM.Settings.xml")).PluginEnabled;
        }
    }
}
