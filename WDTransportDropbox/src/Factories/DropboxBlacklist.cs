/*
 * Provides the Dropbox blacklist as a MEF export whose metadata pattern matches "dropbox:" paths
 * with a GUID-shaped identifier segment, with a static accessor that builds one shared instance
 * through BlacklistFactory, and a constructor that points the configuration at
 * DropboxBlacklist.xml in the plugins folder before Init loads it.
 */
using System.ComponentModel.Composition;
using System.IO;

using WDTransport.Helpers;
using WDTransport.Factories;

namespace WDTransportDropbox.Factories
{
    [Export(typeof(IBlacklist))]
    [ExportMetadata("BlacklistType", @"^[dD][rR][oO][pP][bB][oO][xX]:[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\.+\\.*$")]
    public class DropboxBlacklist : BaseBlacklist
    {
        public static string BlacklistType = @"dropbox:12345678-1234-1234-1234-123456789abc\dropbox\";

        private static IBlacklist _blacklist = null;

        public static IBlacklist Blacklist
        {
            get
            {
                // The first read asks the factory for the blacklist registered under BlacklistType
                // and caches it, so later reads return that same instance.
                if (_blacklist == null)
                {
                    _blacklist = BlacklistFactory.GetBlacklist(BlacklistType);
                }
                return _blacklist;
            }
        }

        public DropboxBlacklist()
        {
            _configPath = Path.Combine(BasePath.PluginsPath, "DropboxBlacklist.xml");

            Init();
        }
    }
}
