using System;
using System.Diagnostics;
using System.Reflection;

namespace WDTransport.Factories
{
    /// <summary>
    /// Where a session sends its messages; the host may replace each delegate.
    /// </summary>
    public interface ILog
    {
        Action<string> LogMessage { get; set; }
        Action<string> LogError { get; set; }
        Action<MethodBase, Exception, object[]> LogException { get; set; }
    }

    /// <summary>
    /// Writes to the trace listeners until the host sets its own delegates.
    /// </summary>
    public class BaseLog : ILog
    {
        public BaseLog()
        {
            LogMessage = message => Trace.WriteLine(message);
            LogError = message => Trace.TraceError(message);
            LogException = (method, e, args) => Trace.TraceError("{0}: {1}", method, e);
        }

        public Action<string> LogMessage { get; set; }
        public Action<string> LogError { get; set; }
        public Action<MethodBase, Exception, object[]> LogException { get; set; }
    }
}
