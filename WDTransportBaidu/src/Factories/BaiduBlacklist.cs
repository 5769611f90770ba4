/*
 * Exports a blacklist plugin whose metadata pattern matches "baidu:" plus a GUID-shaped segment
 * and path. It lazily caches one instance from BlacklistFactory by the BlacklistType key. Each
 * constructed instance points at its own XML file in the plugins folder, then calls Init.
 */
using System.ComponentModel.Composition;
using WDTransport.Factories;
using WDTransport.Helpers;
namespace WDTransportBaidu.Factories
{
    // Add plugin export
    [Export(typeof(IBlacklist))]
    [ExportMetadata("BlacklistType", @"^[bB][aA][iI][dD][uU]:[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\.+\\.*$")]
    public class BaiduBlacklist : BaseBlacklist
    {
        public static string BlacklistType = @"baidu:12345678-1234-1234-1234-123456789abc\baidu\";
        public static IBlacklist Blacklist
        {
            get
            {
                // A null result from the factory is not cached, so the next read asks the factory
                // again.
                if(_blacklist == null)
                {
                    _blacklist = BlacklistFactory.GetBlacklist(BlacklistType);
                }

                return _blacklist;
            }
        }

        private static IBlacklist _blacklist = null;
        public BaiduBlacklist()
        {
            // This is assigned before Init is called.
            _configPath = System.IO.Path.Combine(BasePath.PluginsPath, "BaiduBlacklist.xml");
            Init();
        }
    }
}
