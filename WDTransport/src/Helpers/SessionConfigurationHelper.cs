using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using WDTransport.Factories;

namespace WDTransport.Helpers
{
    /// <summary>
    /// The per-session files in a host's configuration folder: a .config of app settings and a
    /// .settings file of serialised settings, both named after the session's identifier.
    /// </summary>
    public static class SessionConfigurationHelper
    {
        private static string GetFileName(string identifier)
        {
            return identifier.Replace(':', '.').Replace('-', '.').Replace("{", "").Replace("}", "")
                .Replace("\\", "").Replace("/", "").Replace("?", "");
        }

        public static Configuration CreateOrOpenSessionConfiguration(string configPath, ISession session)
        {
            Directory.CreateDirectory(configPath);
            string file = Path.Combine(configPath, GetFileName(session.Identifier) + ".config");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings />\n</configuration>\n");
            }
            Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
            // Mono's Save writes only the sections changed since opening and drops the others from
            // the file, so the settings are marked changed: a Save without changes keeps them.
            foreach (KeyValueConfigurationElement setting in configuration.AppSettings.Settings)
                setting.Value = setting.Value;
            return configuration;
        }

        public static T LoadSettings<T>(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Does nothing without a file, as for a session opened without a configuration folder.
        /// </summary>
        public static void SaveSettings<T>(string file, T settings)
        {
            if (string.IsNullOrEmpty(file))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var stream = File.Create(file))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, settings);
            }
        }
    }
}
