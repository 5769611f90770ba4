/*
 * Creates the shared logger on first use from the AppName, LogType and LogFileMaxSize settings,
 * and returns that same instance on every later call.
 */
using System;
using System.Collections.Specialized;
using System.IO;

using WDAppPlugin;
using WDLog;

namespace WDAppManager
{
    class Log
    {
        private static ILog _Logger = null;
        public static ILog Logger
        {
            get
            {
                if (_Logger == null)
                {
                    NameValueCollection loggerSettings = new NameValueCollection();
                    string appName = AppSettings.GetAppSetting("AppName");
                    // With AppName "Foo" and user "bob", the logger's AppName becomes "Foo\bob"
                    // while the log file name is "Foo.log".
                    loggerSettings.Add("AppName", Path.Combine(appName, Environment.UserName));
                    loggerSettings.Add("LogType", AppSettings.GetAppSetting("LogType"));
                    loggerSettings.Add("LogFileName", appName + ".log");
                    loggerSettings.Add("LogFileMaxSize", AppSettings.GetAppSetting("LogFileMaxSize"));
                    _Logger = LogFactory.CreateLogger(loggerSettings);
                }
                return _Logger; 
            }
        }
    }

}
