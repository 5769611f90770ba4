/*
 * Adapts the static LocaleMgr to ILocale: the constructor loads one translation file per settings
 * entry, and every other member forwards straight to LocaleMgr or its Instance. Each settings key
 * names a locale file, and its value names the app the strings belong to. For each key the
 * constructor resolves the file through up to three folders. It then sets LocaleMgr's global
 * AppName, LocaleFolder and LocaleFile before loading, so with several keys those globals describe
 * the last key processed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

using WDLocale;
using WDAppPlugin;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Resources;

namespace WDAppManager
{
    public class LocaleFacade :ILocale, IPropertyBag
    {

        public LocaleFacade(NameValueCollection settings)
        {
            // A failure on one key is logged and the loop moves on, so one bad file does not stop
            // the others from loading.
            foreach (string settingKey in settings.Keys)
            {
                try
                {
                    // Path.Combine returns the key itself when the key is rooted; a relative key
                    // such as "Foo\strings.xml" is looked for under the common locale folder
                    // first.
                    string localeFilePath = Path.Combine(LocaleMgr.CommonLocaleFolder, settingKey);
                    if (!File.Exists(localeFilePath))
                    {
                        string pluginDir = LocaleMgr.GetExecutableDirectory();
                        // Drops the six-character "file:\" prefix when present, so File.Exists and
                        // Path.Combine get a plain directory path.
                        if (pluginDir.StartsWith(@"file:\"))
                            pluginDir = pluginDir.Substring(6);
                        // The fallbacks use only the key's file name and drop its folders. They
                        // try a Locale folder beside the executable, then ..\..\Plugin\Locale
                        // relative to it; that last path is used without checking that it exists.
                        localeFilePath = Path.Combine(pluginDir, "Locale", Path.GetFileName(settingKey));
                        if (!File.Exists(localeFilePath))
                            localeFilePath = Path.Combine(pluginDir, @"..\..\Plugin\Locale", Path.GetFileName(settingKey));
                    }
                    string appName = settings[settingKey];
                    LocaleMgr.AppName = appName;
                    LocaleMgr.LocaleFolder = Path.GetDirectoryName(localeFilePath);
                    LocaleMgr.LocaleFile = Path.GetFileName(localeFilePath);
                    LocaleMgr.AddLocaleFromXmlFile(localeFilePath, appName);
                }
                catch (Exception ex)
                {
                    Log.Logger.LogError(ex.ToString(), "DALMEVIA App Manager.LocaleFacade.LocaleFacade - AddLocaleFromXmlFile");
                }
            }
        }
        public string CommonLocaleFolder { get { return LocaleMgr.CommonLocaleFolder; } }
        public string CommonLocaleAppFolder { get { return LocaleMgr.CommonLocaleAppFolder; } }
        public string CommonLocaleAppFilePath { get { return LocaleMgr.CommonLocaleAppFilePath; } }
        public string CommonLocaleAppCultureFolder { get { return LocaleMgr.Instance.CommonLocaleAppCultureFolder; } }

        public string CultureName
        {
            get { return LocaleMgr.Instance.CultureName; }
            set { LocaleMgr.Instance.SetCulture(value); }
        }
        public string CultureFolder { get { return LocaleMgr.Instance.CultureFolder; } }

        public string ThreeLetterCode { get { return LocaleMgr.Instance.ThreeLetterCode; } }
        public string GetCultureName(string name) { return LocaleMgr.GetCultureName(name); }
        public string ConvertThreeLetterWindowsLanguageName(string name) { return LocaleMgr.ConvertThreeLetterWindowsLanguageName(name); }
        public CultureInfo[] GetCultures() { return LocaleMgr.Instance.GetCultures(null); }

        /// <summary>
        /// Returns the Source of the font LocaleMgr's instance currently holds, as a family name
        /// string for bindings.
        /// </summary>
        public string FontFamily { get { return LocaleMgr.Instance.Font.Source; } }

        public bool AddLocaleFromXmlString(string tmxXml, string appName = "Default")
        {
            return LocaleMgr.AddLocaleFromXmlString(tmxXml, appName);
        }
        public bool AddLocaleFromXmlFile(string tmxXml, string appName = "Default")
        {
            return LocaleMgr.AddLocaleFromXmlFile(tmxXml, appName);
        }

        public int UserGeoID { get { return LocaleMgr.GetUserGeoID(); } }
        public string FriendlyCountryName { get { return LocaleMgr.GetFriendlyCountryName(); } }
        public bool IsLastKeyFound { get { return LocaleMgr.Instance.IsLastKeyFound; } }
        public string LookupString(string tuid, string appName = "Default")
        {
            return LocaleMgr.Instance.LookupString(tuid, appName);
        }
        public string LookupString(string tuid, string locale, string appName = "Default")
        {
            return LocaleMgr.Instance.LookupString(tuid, locale, appName);
        }
        public Dictionary<string, string> PropertyBag { get; protected set; }
    }
}
