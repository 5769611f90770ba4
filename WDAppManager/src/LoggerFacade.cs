/*
 * Implements ILog by wrapping one WDLog.Logger built from the given settings. Each logging method
 * forwards its message, location, exception and stack frame level unchanged to the matching logger
 * method, so severity is chosen only by which method is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using WDAppPlugin;
using WDLog;


namespace WDAppManager
{
    public class LoggerFacade : ILog, IPropertyBag
    {
        WDLog.Logger _logger = null;
        public LoggerFacade(NameValueCollection settings)
        {
            // The settings collection is handed to the logger as it is; no keys are checked or
            // defaulted here.
            _logger = new WDLog.Logger(settings);
        }
        public void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            _logger.Log(message, location, exception, stackFrameLevel);
        }
        public void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
		{
            _logger.LogWarning(message, location, exception, stackFrameLevel);
		}
		public void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
		{
            _logger.LogError(message, location, exception, stackFrameLevel);
		}
        public Dictionary<string, string> PropertyBag { get; protected set; }
    }
}
