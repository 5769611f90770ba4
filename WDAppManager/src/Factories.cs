using System.Collections.Specialized;
using WDAppPlugin;

namespace WDAppManager
{
    /// <summary>
    /// Makes the app manager's string tables from settings: each key is a table's file, its value
    /// the app name the strings belong to.
    /// </summary>
    public static class LocaleFactory
    {
        public static ILocale CreateLocale(NameValueCollection settings)
        {
            return new LocaleFacade(settings);
        }
    }

    /// <summary>
    /// Makes the app manager's log from the settings of WDLog.Logger.
    /// </summary>
    public static class LogFactory
    {
        public static ILog CreateLogger(NameValueCollection settings)
        {
            return new LoggerFacade(settings);
        }
    }
}
