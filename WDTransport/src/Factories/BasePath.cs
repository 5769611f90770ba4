/*
 * Resolves a Plugins directory beside the executing assembly and caches the path in a static field
 * on first read.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;

namespace WDTransport.Factories
{
    public class BasePath
    {
        private static String _pluginsPath = string.Empty;
        public static String PluginsPath
        {
            get
            {
                if (String.IsNullOrEmpty(_pluginsPath))
                {
                    var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    _pluginsPath = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), "Plugins");
                }
                // This check runs on every read, not just the first, so a directory removed after
                // caching is recreated before the path is returned.
                if (!Directory.Exists(_pluginsPath))
                    Directory.CreateDirectory(_pluginsPath);
                return _pluginsPath;
            }
        }
    }
}
