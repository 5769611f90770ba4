using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Linq;

namespace WDLocale
{
    /// <summary>
    /// String tables in TMX form (&lt;tu tuid="..."&gt;&lt;tuv xml:lang="en-US"&gt;&lt;seg&gt;text),
    /// kept per app name, looked up by tuid in the current culture; and the folders and culture they
    /// belong to. A string missing in the culture comes from its language, then from en-US; a tuid
    /// missing altogether is returned as it is, and IsLastKeyFound tells which.
    /// </summary>
    public class LocaleMgr
    {
        private const string DefaultCulture = "en-US";
        private static readonly XNamespace Xml = XNamespace.Xml;
        private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> Tables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly LocaleMgr _instance = new LocaleMgr();

        private LocaleMgr()
        {
            CultureName = Thread.CurrentThread.CurrentUICulture.Name;
            if (string.IsNullOrEmpty(CultureName))
                CultureName = DefaultCulture;
            Font = new FontFamily("Segoe UI");
        }

        public static LocaleMgr Instance
        {
            get { return _instance; }
        }

        public static string AppName { get; set; }
        public static string LocaleFolder { get; set; }
        public static string LocaleFile { get; set; }

        /// <summary>
        /// The machine's locale folder: &lt;common application data&gt;\Locale.
        /// </summary>
        public static string CommonLocaleFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Locale"); }
        }

        public static string CommonLocaleAppFolder
        {
            get { return Path.Combine(CommonLocaleFolder, AppName ?? string.Empty); }
        }

        public static string CommonLocaleAppFilePath
        {
            get { return Path.Combine(CommonLocaleAppFolder, LocaleFile ?? string.Empty); }
        }

        public string CommonLocaleAppCultureFolder
        {
            get { return Path.Combine(CommonLocaleAppFolder, CultureFolder); }
        }

        public static string GetExecutableDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public string CultureName { get; private set; }

        /// <summary>
        /// The culture's folder name: its name, e.g. "en-US".
        /// </summary>
        public string CultureFolder
        {
            get { return CultureName; }
        }

        public string ThreeLetterCode
        {
            get { return new CultureInfo(CultureName).ThreeLetterWindowsLanguageName; }
        }

        public FontFamily Font { get; private set; }

        public bool IsLastKeyFound { get; private set; }

        /// <summary>
        /// Uses the culture for strings and for the user interface of this thread.
        /// </summary>
        public void SetCulture(string name)
        {
            var culture = new CultureInfo(name);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureName = culture.Name;
        }

        /// <summary>
        /// The cultures the string tables have; provider is not needed, the tables are read.
        /// </summary>
        public CultureInfo[] GetCultures(XmlDataProvider provider)
        {
            lock (Tables)
                return Tables.Values.SelectMany(t => t.Values).SelectMany(l => l.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(l => new CultureInfo(l)).ToArray();
        }

        public static string GetCultureName(string name)
        {
            return new CultureInfo(name).Name;
        }

        /// <summary>
        /// The name of the culture of a Windows three-letter language name ("DEU" gives "de-DE").
        /// </summary>
        public static string ConvertThreeLetterWindowsLanguageName(string name)
        {
            CultureInfo culture = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .FirstOrDefault(c => string.Equals(c.ThreeLetterWindowsLanguageName, name, StringComparison.OrdinalIgnoreCase));
            return culture == null ? DefaultCulture : culture.Name;
        }

        public static int GetUserGeoID()
        {
            return RegionInfo.CurrentRegion.GeoId;
        }

        public static string GetFriendlyCountryName()
        {
            return RegionInfo.CurrentRegion.DisplayName;
        }

        public static bool AddLocaleFromXmlFile(string tmxFile, string appName = "Default")
        {
            return Add(XDocument.Load(tmxFile), appName);
        }

        public static bool AddLocaleFromXmlString(string tmxXml, string appName = "Default")
        {
            return Add(XDocument.Parse(tmxXml), appName);
        }

        public string LookupString(string tuid, string appName = "Default")
        {
            return LookupString(tuid, CultureName, appName);
        }

        public string LookupString(string tuid, string locale, string appName = "Default")
        {
            Dictionary<string, Dictionary<string, string>> table;
            Dictionary<string, string> unit;
            string text = null;
            lock (Tables)
            {
                if (Tables.TryGetValue(appName ?? "Default", out table) && table.TryGetValue(tuid, out unit))
                {
                    string language = locale.Split('-')[0];
                    text = unit.Where(t => string.Equals(t.Key, locale, StringComparison.OrdinalIgnoreCase)).Select(t => t.Value).FirstOrDefault()
                        ?? unit.Where(t => t.Key.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase)).Select(t => t.Value).FirstOrDefault()
                        ?? unit.Where(t => string.Equals(t.Key, DefaultCulture, StringComparison.OrdinalIgnoreCase)).Select(t => t.Value).FirstOrDefault();
                }
            }
            IsLastKeyFound = text != null;
            return text ?? tuid;
        }

        /// <summary>
        /// Adds the translation units of a TMX document to the app's table; false when it has none.
        /// </summary>
        private static bool Add(XDocument tmx, string appName)
        {
            var units = tmx.Descendants("tu").Where(tu => tu.Attribute("tuid") != null).ToList();
            lock (Tables)
            {
                Dictionary<string, Dictionary<string, string>> table;
                if (!Tables.TryGetValue(appName, out table))
                    Tables[appName] = table = new Dictionary<string, Dictionary<string, string>>();
                foreach (XElement unit in units)
                {
                    var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (XElement tuv in unit.Elements("tuv"))
                        texts[(string)tuv.Attribute(Xml + "lang") ?? (string)tuv.Attribute("lang") ?? DefaultCulture] = (string)tuv.Element("seg");
                    table[(string)unit.Attribute("tuid")] = texts;
                }
            }
            return units.Count > 0;
        }
    }
}
