using System;
using System.Collections.Generic;
using System.Globalization;

namespace WDAppPlugin
{
    /// <summary>
    /// A plugin the app manager starts at its start and stops at its exit.
    /// </summary>
    public interface IAppPlugin
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// The app manager's log, as its plugins use it.
    /// </summary>
    public interface ILog
    {
        void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0);
        void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0);
        void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0);
    }

    /// <summary>
    /// Named values an object carries for its host.
    /// </summary>
    public interface IPropertyBag
    {
        Dictionary<string, string> PropertyBag { get; }
    }

    /// <summary>
    /// The app manager's string tables and culture, as its plugins use them.
    /// </summary>
    public interface ILocale
    {
        string CommonLocaleFolder { get; }
        string CommonLocaleAppFolder { get; }
        string CommonLocaleAppFilePath { get; }
        string CommonLocaleAppCultureFolder { get; }
        string CultureName { get; set; }
        string CultureFolder { get; }
        string ThreeLetterCode { get; }
        string FontFamily { get; }
        int UserGeoID { get; }
        string FriendlyCountryName { get; }
        bool IsLastKeyFound { get; }
        string GetCultureName(string name);
        string ConvertThreeLetterWindowsLanguageName(string name);
        CultureInfo[] GetCultures();
        bool AddLocaleFromXmlString(string tmxXml, string appName = "Default");
        bool AddLocaleFromXmlFile(string tmxXml, string appName = "Default");
        string LookupString(string tuid, string appName = "Default");
        string LookupString(string tuid, string locale, string appName = "Default");
    }
}
