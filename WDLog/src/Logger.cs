using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace WDLog
{
    /// <summary>
    /// Writes log entries to a file under the machine's common application data folder:
    /// &lt;base&gt;\&lt;AppName&gt;\&lt;LogFileName&gt;. Settings: AppName (a relative folder), LogType
    /// ("txt" or "xml"), LogFileName (default AppName's last part + ".log") and LogFileMaxSize in MB;
    /// a file past that size is kept as "&lt;name&gt;.1" and a new one is started.
    /// </summary>
    public class Logger
    {
        private readonly object _sync = new object();
        private readonly bool _xml;
        private readonly long _maxSize;

        public Logger(NameValueCollection settings)
        {
            string appName = settings["AppName"] ?? "WDLog";
            string fileName = settings["LogFileName"];
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.GetFileName(appName.TrimEnd('\\', '/')) + ".log";
            _xml = string.Equals(settings["LogType"], "xml", StringComparison.OrdinalIgnoreCase);
            long megabytes;
            _maxSize = (long.TryParse(settings["LogFileMaxSize"], out megabytes) && megabytes > 0 ? megabytes : 16) * 1024 * 1024;

            LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, fileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                IsLogging = true;
            }
            catch (Exception e)
            {
                Trace.TraceError("{0}: {1}", LogFilePath, e.Message);
            }
        }

        public string LogFilePath { get; private set; }

        /// <summary>
        /// False when the log folder cannot be made; entries are then dropped.
        /// </summary>
        public bool IsLogging { get; set; }

        public void Log(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            Write("INFO", message, location, exception, stackFrameLevel);
        }

        public void LogWarning(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            Write("WARNING", message, location, exception, stackFrameLevel);
        }

        public void LogError(string message, string location = "", Exception exception = null, int stackFrameLevel = 0)
        {
            Write("ERROR", message, location, exception, stackFrameLevel);
        }

        /// <summary>
        /// Entries are written as they come, so there is nothing left to flush; the lock waits for
        /// an entry being written.
        /// </summary>
        public void FlushLog()
        {
            lock (_sync) { }
        }

        /// <summary>
        /// An empty location is the calling method, stackFrameLevel frames above the caller.
        /// </summary>
        private void Write(string level, string message, string location, Exception exception, int stackFrameLevel)
        {
            if (!IsLogging)
                return;
            if (string.IsNullOrEmpty(location))
            {
                var method = new StackFrame(stackFrameLevel + 2).GetMethod();
                location = method == null ? string.Empty : method.DeclaringType + "." + method.Name;
            }
            string time = DateTime.UtcNow.ToString("o");
            string entry = _xml
                ? new XElement("Entry", new XAttribute("Time", time), new XAttribute("Level", level), new XAttribute("Location", location),
                    new XElement("Message", message), exception == null ? null : new XElement("Exception", exception.ToString())).ToString(SaveOptions.DisableFormatting)
                : string.Join("\t", time, level, location, message, exception == null ? string.Empty : exception.ToString().Replace(Environment.NewLine, " | "));
            lock (_sync)
            {
                try
                {
                    var file = new FileInfo(LogFilePath);
                    if (file.Exists && file.Length > _maxSize)
                    {
                        File.Delete(LogFilePath + ".1");
                        File.Move(LogFilePath, LogFilePath + ".1");
                    }
                    File.AppendAllText(LogFilePath, entry + Environment.NewLine);
                }
                catch (IOException e)
                {
                    Trace.TraceError("{0}: {1}", LogFilePath, e.Message);
                }
            }
        }
    }
}
