/*
 * Queues analytics events as "collect?" query strings and sends them to a Google Analytics
 * endpoint one at a time, using HTTP GET from a thread-pool callback. The constructor starts a
 * task that registers ProcessQueueCallback on ProcessQueueEvent and then blocks until
 * cancellation. The event helpers build parameters and enqueue them, and SendInfo signals the
 * event. Each callback run holds _root, dequeues one item, sends it, and signals again when the
 * send asks for it, so the queue drains one item per wake. _lastInfo and _retries carry retry
 * state between runs, and a lazily created static Logger is shared by every instance.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;

using System.Threading;
using System.Threading.Tasks;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Configuration;
using System.Net.Security;
using System.Timers;
using WDLog;
using WDUtilities;

namespace DallaZo {
  public class GoogleAnalytics
  {
    /// <summary>
    /// Info is the relative URL "collect?..." that gets resolved against GoogleAnalyticsURL; Info
    /// and ID together identify a repeated item.
    /// </summary>
    protected class GAInfo
    {
      public string Info = string.Empty;
      public long ID;
      public bool LogInfo;

      public GAInfo(string info, bool logInfo = false, long id = 0) {
        Info = info;
        LogInfo = logInfo;
        ID = id;
      }
    }

    protected static string GoogleAnalyticsURL = ConfigurationManager.AppSettings["GoogleAnalyticsURL"] ?? "http://www.google-analytics.com/";
    protected static string UserAgent = "Mozilla/5.0 (Windows NT 6.1; Trident/7.0; BOIE9;ENUS; rv:11.0) like Gecko";

    /// <summary>
    /// These are static, so a change applies to every instance; they are sent as the aip and v
    /// parameters.
    /// </summary>
    public static string AIP = "1";
    public static string V = "1";
    public string CID {get; protected set;}
    public string TID {get; protected set;}
    public string AN {get; protected set;}
    public string AV {get; protected set;}

    /// <summary>
    /// Text used as event category, action or label by the helper methods below.
    /// </summary>
    public string ComputerSystem = "Computer System";
    public string OS = "Operating System";
    public string FWVersion = " Firmware Version";
    public string AVersion = " Version";
    public string Windows = "Windows";
    public string AddingANASDevice = "AddingANASDevice";
    public string DeviceType = "DeviceType";
    public string OS64Bit = "(64 bit)";
    public string OS32Bit = "(32 bit)";

    protected Uri _urlToUse;
    protected Queue<GAInfo> _infoQueue = new Queue<GAInfo>();
    protected GAInfo _lastInfo;
    protected ushort _retries;

    protected readonly object _root = new object();
    
    public ManualResetEvent CancellationEvent { get; private set; }
    public CancellationTokenSource Continue { get; private set; }

    /// <summary>
    /// An AutoResetEvent releases one callback run per Set; several Sets made before the callback
    /// wakes collapse into a single run.
    /// </summary>
    protected readonly AutoResetEvent ProcessQueueEvent;
    public RegisteredWaitHandle ProcessQueueHandle { get; protected set; }

    private static bool _isLogging = true;
    private static Logger _logger = null;

    public GoogleAnalytics(string name, string tid, string an, string av) {
      Continue = new CancellationTokenSource();
      CancellationEvent = new ManualResetEvent(false);
      
      ProcessQueueEvent = new AutoResetEvent(false);
    
      Init(name, tid, an, av);

      // PerformSendInfo(true) occupies this task's thread until cancellation, then disposes the
      // instance.
      Task.Factory.StartNew(() => {
      	PerformSendInfo(true);
      }, Continue.Token);
    }

    protected void Init(string name, string tid, string an, string av) {
      CID = ComputeHash(name);
      TID = tid;
      AN = an;
      AV = av;
      _urlToUse = new Uri(GoogleAnalyticsURL);
    }

    protected void SetIDs(string tid, string an) {
      TID = tid;
      AN = an;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256, and BitConverter's "AB-CD-..." output becomes "abcd..."
    /// (64 lowercase hex chars), so the same name always yields the same CID.
    /// </summary>
    public static string ComputeHash(string value) {
      byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
    	HashAlgorithm sha = new SHA256Managed();
    	byte[] result = sha.ComputeHash(data);
    	string hash = BitConverter.ToString(result).Replace("-", string.Empty);
      return hash.ToLower();
    }

    protected bool Disposed { get; set; }
    /// <summary>
    /// Signalling and cancelling first stops the wait loop and any later callback work;
    /// unregistering under _root means it cannot overlap a callback that holds the lock. Logger is
    /// static, so nulling it affects all instances, and the next access builds a new one.
    /// </summary>
    protected void Dispose(bool disposing) {
      if (!Disposed) {
        CancellationEvent.Set();
        Continue.Cancel();
        
        lock (_root) {
          if (ProcessQueueHandle != null) {
            try {
              ProcessQueueHandle.Unregister(ProcessQueueEvent);
            }
            catch {}
            finally {
              ProcessQueueHandle = null;
            }
          }
        }
                                          
        if (Logger != null) {
          try {
            Logger.FlushLog();
          }
          catch {}
          finally {
            Logger = null;
          }
        }
      }
          
      Disposed = true;
    }
    
    public virtual void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected void ResetLastInfo() {
       _lastInfo = null;
       _retries = 0;
    }

    /// <summary>
    /// Only clears retry state and wakes the callback; it enqueues nothing.
    /// </summary>
    public virtual void SendInfo() {
      ResetLastInfo();
      StartProcessingQueue();
    }

    public virtual void SendInfo(string ec, string ea, string el = null, string ev = null, bool logInfo = false) {
      QueueInfo(ec, ea, el, ev, logInfo);
      SendInfo();
    }

    /// <summary>
    /// Returns whether the callback should signal itself again. A first failure leaves _retries at
    /// 1 and returns true. A second failure with no success in between leaves it at 2 and returns
    /// false, so sending pauses until SendInfo resets it. A failed item is not put back in the
    /// queue.
    /// </summary>
    protected virtual bool DoSendInfo(GAInfo info) {
      bool requeue = false;
      try {
        if (info == null) {
           ResetLastInfo();
           return false;
        }
 
        // Counts attempts since the last ResetLastInfo, not per item.
        _retries++;
        
        // sanity check to prevent an infinite loop
        if (_lastInfo != null && _lastInfo.Info == info.Info && _lastInfo.ID == info.ID && _retries >= 2) {
          string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
          Logger.LogError(String.Format("Maximum of {0} retries reached. Stop sending analytics info.", _retries), location);
          ResetLastInfo();
          return false;
        }

        if (_retries < 2) {
          _lastInfo = info;
        }

        // Each send waits five seconds on the pool thread while holding _root, which spaces
        // requests at least that far apart.
        Thread.Sleep(5000);
        Uri url = new Uri(_urlToUse, info.Info);
        var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
        httpWebRequest.Method = "GET";
        // With redirects off, a 3xx status is returned rather than followed, and then fails the OK
        // check below.
        httpWebRequest.AllowAutoRedirect = false;
        httpWebRequest.KeepAlive = false;
        httpWebRequest.UserAgent = UserAgent;

        // These ServicePointManager settings are process-wide and affect every HttpWebRequest in
        // the process.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.DefaultConnectionLimit = 10;

        if (info.LogInfo) {
          Logger.Log(url.ToString(), "");
        }

        // HttpWebRequest throws WebException for error statuses; any non-OK status that is
        // returned normally, such as 204 or 302, is turned into an exception here.
        var response = httpWebRequest.GetResponse() as HttpWebResponse;
        using (response) {
          if (response.StatusCode != HttpStatusCode.OK) {
             throw new Exception(response.StatusDescription);
          }
        }
    
        GC.Collect();

        // On success, retry state is cleared and requeue is set so the next queued item is
        // processed.
        ClearInfo(info);
        requeue = true;
      }
      catch (Exception ex) {
        // An error status's response comes with the exception; it is closed to free the connection.
        var webException = ex as WebException;
        if (webException != null && webException.Response != null) {
          webException.Response.Close();
        }
        if (_retries < 2) {
          requeue = true;
        }
        string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
        Logger.LogError(ex.Message, location);
      }

      return requeue;
    }
          
    /// <summary>
    /// Joins pairs as key=value with "&amp;", escapes each value with Uri.EscapeDataString, and
    /// writes a null or empty value as "key=". For example, {ec:"A B", el:"(x)"} becomes
    /// "ec=A%20B&amp;el=%28x%29". The replacements at the end also apply to keys.
    /// </summary>
    public string GetParameters(Dictionary<string, string> keyValuePairs) {
      string postData = string.Empty;
      foreach (string key in keyValuePairs.Keys) {
        postData += "&" + key + "=";
        string value = keyValuePairs[key];
        if (!string.IsNullOrEmpty(value)) {
          postData += Uri.EscapeDataString(value);
        }
      }
      if (postData.StartsWith("&")) {
        postData = postData.Substring(1, postData.Length - 1);
      }
      postData = postData.Replace("(", "%28");
      postData = postData.Replace(")", "%29");
      postData = postData.Replace("!", "%21");
      postData = postData.Replace("'", "%27");
      return postData;
    }

    /// <summary>
    /// Hook run after a successful send; the base version only resets retry state.
    /// </summary>
    protected virtual void ClearInfo(GAInfo info) {
      ResetLastInfo();
    }

    /// <summary>
    /// Optional tid, cid and an override the instance values, but av always comes from the
    /// instance. ec and ea are always sent, while el and ev are omitted when empty. On any
    /// exception the event is logged and dropped.
    /// </summary>
    protected virtual void QueueInfo(string ec, string ea, string el = null, string ev = null, bool logInfo = false, string tid = null, string cid = null, string an = null) {
      string info = string.Empty;
      try {
        var parms = new Dictionary<string, string>();
        parms.Add("cid", string.IsNullOrEmpty(cid) ? this.CID : cid);
        parms.Add("tid", string.IsNullOrEmpty(tid) ? this.TID : tid);
        parms.Add("v", V);
        parms.Add("an", string.IsNullOrEmpty(an) ? this.AN : an);
        parms.Add("av", AV);
        parms.Add("aip", AIP);
        parms.Add("t", "event");
        parms.Add("ec", ec);
        parms.Add("ea", ea);
        if (!string.IsNullOrEmpty(el)) {
          parms.Add("el", el);
        }
        if (!string.IsNullOrEmpty(ev)) {
          parms.Add("ev", ev);
        }
    
        info = string.Format("collect?{0}", this.GetParameters(parms));
        GAInfo gaInfo = new GAInfo(info, logInfo);
        QueueInfo(gaInfo);
      }
      catch (Exception ex) {
        string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
        Logger.LogError(ex.Message, location);
      }
    }

    /// <summary>
    /// Enqueue only; nothing is sent until something calls StartProcessingQueue.
    /// </summary>
    protected virtual void QueueInfo(GAInfo info) {
      try {
        // Callers queue while the sending callback dequeues, so both take the queue's lock.
        lock (_infoQueue) {
          _infoQueue.Enqueue(info);
        }
      }
      catch (Exception ex) {
        string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
        Logger.LogError(ex.Message, location);
      }
    }

   /// <summary>
   /// Returns null when the queue is empty, which DoSendInfo treats as a reset with no resend.
   /// </summary>
   protected virtual GAInfo DequeueInfo() {
     GAInfo info = null;
     try {
       lock (_infoQueue) {
         if (_infoQueue.Count > 0) {
           info = _infoQueue.Dequeue();
         }
       }
     }
     catch (Exception ex) {
       string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
       Logger.LogError(ex.Message, location);
     }
     return info;
    }
          
    /// <summary>
    /// Runs on a pool thread for each ProcessQueueEvent signal, because the wait was registered
    /// with executeOnlyOnce false.
    /// </summary>
    protected virtual void ProcessQueueCallback(object state, bool timeOut) {
      if (Continue.IsCancellationRequested) {
        return;
      }
      
      // TryEnter skips this wake when another run is still sending. The signal is then used up,
      // and queued items wait for the next signal.
      if (Monitor.TryEnter(_root)) {
        var requeue = false;
        try {
          if (CancellationEvent.WaitOne(0) || Continue.Token.WaitHandle.WaitOne(0)) {
            return;
          }
          var info = DequeueInfo();
          if (info != null) {
            requeue = DoSendInfo(info);
          }
        }
        catch (Exception ex) {
          string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
          Logger.LogError(ex.Message, location);
        }
        finally {
          Monitor.Exit(_root);
          // The re-signal comes after Monitor.Exit so that the next run can take _root.
          if (requeue) {
            StartProcessingQueue();
          }
        }
      }
    }

    /// <summary>
    /// Signals only while neither CancellationEvent nor the token is set, so nothing wakes the
    /// callback after Dispose.
    /// </summary>
    protected virtual void StartProcessingQueue() {
      if (!CancellationEvent.WaitOne(0)) {
        if (!Continue.Token.WaitHandle.WaitOne(0)) {
          ProcessQueueEvent.Set();
        }
      }
    }

    /// <summary>
    /// Registers the callback with no timeout and then signals once, which drains anything queued
    /// before registration. With isContinuous false, the loop is skipped and the finally disposes
    /// at once.
    /// </summary>
    protected virtual void PerformSendInfo(bool isContinuous) {
      var token = Continue.Token;
	  if (token.WaitHandle.WaitOne(0)) {
        return;
      }

      try {
        ProcessQueueHandle = ThreadPool.RegisterWaitForSingleObject(ProcessQueueEvent, ProcessQueueCallback, this, Timeout.Infinite, false);
        StartProcessingQueue();
		
		var waitHandles = new WaitHandle[] { CancellationEvent, Continue.Token.WaitHandle };
		while (isContinuous) {
          switch (WaitHandle.WaitAny(waitHandles)) {
            // A set CancellationEvent also cancels the token, so both stop conditions agree before
            // Dispose runs.
            case 0: // CancellationEvent
              Continue.Cancel();
              return;
            case 1: // token.WaitHandle
              return;
          }
        }
      }
      catch (Exception ex) {
        string location = this.GetType().Name + MethodInfo.GetCurrentMethod();
        Logger.LogError(ex.Message, location);
      }
      finally {
        Dispose();
      }
    }

    /// <summary>
    /// Queues without signalling, so the event goes out on the next SendInfo.
    /// </summary>
    public virtual void OperatingSystem() {
      QueueInfo(ComputerSystem, OS, string.Format("{0} {1}", ComputerMgr.OSVersion, Environment.Is64BitOperatingSystem ? OS64Bit : OS32Bit));
    }
          
    /// <summary>
    /// Category is appName plus " Version", action is "Windows", and the label is the version text.
    /// </summary>
    public virtual void AppVersion(string appName, string version) {
      QueueInfo(string.Concat(appName, AVersion), Windows, version);
    }

    public virtual void AppVersion(string appName, Version version) {
      AppVersion(appName, version.ToString());
    }

    /// <summary>
    /// The category is FWVersion (with its leading space) and the action is the device type.
    /// </summary>
    public virtual void FirmwareVersion(string deviceType, string version) {
      QueueInfo(FWVersion, deviceType, version);
    }

    public virtual void FirmwareVersion(string deviceType, Version version) {
      FirmwareVersion(deviceType, version.ToString());
    }

    /// <summary>
    /// Unlike the other helpers, this one sends immediately, and empty types are ignored.
    /// </summary>
    public virtual void SelectedDeviceType(string type) {
      if (string.IsNullOrEmpty(type)) {
        return;
      }
      SendInfo(AddingANASDevice, DeviceType, type);
    }

    /// <summary>
    /// A zero value is skipped; otherwise the value is sent as the event value ev.
    /// </summary>
    public virtual void DataTransfer(string ec, string ea, string el, ulong value) {
      if (value == 0) {
        return;
      }
      QueueInfo(ec, ea, el, value.ToString());
    }
  
    /// <summary>
    /// Gates only the static LogString, LogError and LogStream; instance code calls Logger directly
    /// whatever this is set to.
    /// </summary>
    public static bool IsLogging {
      get {
        return _isLogging;
      }
      set {
        _isLogging = value;
      }
    }

    /// <summary>
    /// Built on first access with a log path of AppName/UserName/Analytics. Path.Combine throws if
    /// the AppName setting is missing. The nested LogString call sees _logger already set, so it
    /// does not rebuild.
    /// </summary>
    public static Logger Logger {
      get 
      {
        if (_logger == null) {
          var logSettings = new NameValueCollection();
          var appName = ConfigurationManager.AppSettings["AppName"];
          logSettings.Add("AppName", Path.Combine(appName, Environment.UserName, "Analytics"));
          logSettings.Add("LogType", "txt");
          logSettings.Add("LogFileName", "Analytics.log");
          logSettings.Add("LogFileMaxSize", "16");
          _logger = new Logger(logSettings);
          LogString(logSettings["LogFileName"] + " created for GoogleAnalytics.", "GoogleAnalytics");
        }
        return _logger;
      }
      set
      {
        _logger = value;
        if (_logger != null) {
          LogString(_logger.LogFilePath + " set for GoogleAnalytics.", "GoogleAnalytics");
        }
      }
    }

    /// <summary>
    /// Copies the whole stream, decodes it as UTF-8 from the buffer up to Length, logs it, and then
    /// rewinds inStream, so the stream must support seeking.
    /// </summary>
    public static void LogStream(Stream inStream, string location = "GoogleAnalytics", bool forceLogging = false) {
      if (IsLogging || forceLogging) {
        if (inStream == null) {
          return;
        }
        using (var memStream = new MemoryStream()) {
		  try {
		    Monitor.Enter(memStream);
            inStream.CopyTo(memStream);
            var collectedStream = Encoding.UTF8.GetString(memStream.GetBuffer(), 0, (int)memStream.Length);
            LogString(collectedStream, location);
		  }
		  catch {
		    memStream.Dispose();
		  }
		  finally {
              Monitor.Exit(memStream);
              inStream.Seek(0, SeekOrigin.Begin);
		  }
        }
      }
    }

    /// <summary>
    /// Writes through the shared Logger, creating it on first use.
    /// </summary>
    public static void LogString(string message, string location = "GoogleAnalytics", bool forceLogging = false) {
      if (IsLogging || forceLogging) {
        Logger.Log(message, location);
      }
    }

    public static void LogError(string message, string location = "GoogleAnalytics", bool forceLogging = false) {
      if (IsLogging || forceLogging) {
        Logger.LogError(message, location);
      }
    }
  }
}
