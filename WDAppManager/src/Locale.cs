/*
 * Keeps one process-wide localized string table, built in the static constructor from the AppName
 * and Locale settings and queried by tuid under that app name.
 */
using System.Collections.Specialized;
using System.IO;

using WDAppPlugin;

namespace WDAppManager
{
    class Locale
    {
        private static string appName = AppSettings.GetAppSetting("AppName"); //Do NOT change this

        private static ILocale _instance;
        public static string GetLocalizedString(string tuid)
        {
            return _instance.LookupString(tuid, appName);
        }

        static Locale()
        {
            // With AppName "Foo" and Locale "strings.xml" this gives the relative key
            // "Foo\strings.xml", mapped to the app name "Foo".
            string tuvSourceXml = Path.Combine(appName, AppSettings.GetAppSetting("Locale"));
            _instance = LocaleFactory.CreateLocale(new NameValueCollection() { { tuvSourceXml, appName } });
        }

        public static ILocale Instance { get { return _instance; } }
    }
}
