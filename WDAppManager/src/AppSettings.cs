/*
 * Reads string values from the appSettings section of the config file that belongs to the assembly
 * holding this class. The settings collection is opened once and then cached. GetAppSetting turns
 * a missing key, or any other failure, into an empty string.
 */
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

using WDAppPlugin;



namespace WDAppManager
{
    class AppSettings
    {
        static public string dllPath
        {
            get
            {
                return Assembly.GetAssembly(typeof(AppSettings)).Location;
            }
        }
        static KeyValueConfigurationCollection _settings = null;
        static public KeyValueConfigurationCollection Settings
        {
            get
            {
                if (_settings == null)
                {
                    // OpenExeConfiguration takes the assembly path and opens the config beside it,
                    // so a module at X.exe reads X.exe.config. If it yields null, nothing is
                    // cached and the next read tries again.
                    var configuration = ConfigurationManager.OpenExeConfiguration(dllPath);
                    if (configuration != null)
                        _settings = configuration.AppSettings.Settings;
                }
                return _settings;
            }
        }

        public static string GetAppSetting(string key)
        {
            try
            {
                // For an absent key the indexer gives null, so reading Value throws and the catch
                // returns an empty string.
                return Settings[key].Value;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
