/*
 * Presents one remote storage device as a single session built from an Orion API session, plus a
 * Samba session that is used only when the active URL is a local (non-DNS) host. Login first runs
 * CheckConnectionState. That method lazily builds a DeviceConnection state machine and hands it
 * callbacks: DeviceLogin, RedirectUpdate, the reachability checks and the On* handlers. It then
 * blocks until one of those handlers signals an event. The Url, lan and wan properties write into
 * MyCloudSettings, which is persisted through SessionConfigurationHelper, and a Url change is
 * pushed into each non-null child session under SyncRoot. Logout cancels the state machine and
 * disposes the child sessions, and Dispose calls Logout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using WDOrionAPI;
using WDOrionAPI.Serializable;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using WDTransportMyCloud.ConnectionStates;
using WDTransportMyCloud.Functions;

namespace WDTransportMyCloud.Factories
{
    public class MyCloudSession : ISessionMyCloud, ISessionAuthentication
    {
        /// <summary>
        /// SyncRoot serializes changes to the child sessions and their URLs (Url setter,
        /// RedirectUpdate, Logout). ConnectionSyncRoot only guards creating and foregrounding the
        /// connection state machine in CheckConnectionState.
        /// </summary>
        private object SyncRoot = new object();
        private object ConnectionSyncRoot = new object();

        /// <summary>
        /// Outcome signals raised by the state machine's callbacks and waited on by
        /// CheckConnectionState. The manual-reset ones stay signalled until CheckConnectionState
        /// resets them on its next call. The two auto-reset URL events release one waiter and then
        /// clear themselves. IsPendingEvent is set but is not among the handles
        /// CheckConnectionState waits for.
        /// </summary>
        private ManualResetEvent IsPendingEvent = new ManualResetEvent(true);
        private ManualResetEvent NoAccessEvent = new ManualResetEvent(false);
        private ManualResetEvent NoConnectEvent = new ManualResetEvent(false);
        private AutoResetEvent UrlChangedEvent = new AutoResetEvent(false);
        private AutoResetEvent NoUrlChangedEvent = new AutoResetEvent(false);
        private ManualResetEvent OfflineEvent = new ManualResetEvent(false);

        protected ILog _log = null;

        private uint _connectionType;

        /// <summary>
        /// Local copy of the shared TransportProperties.UseLanSecure flag; the useLanSecure getter
        /// re-syncs it on every read.
        /// </summary>
        protected bool _useLanSecure;

        /// <summary>
        /// This source owns the token handed out as CancelConnection. Both it and
        /// ConnectionStateMachine are null until the first CheckConnectionState and again after
        /// Logout.
        /// </summary>
        protected CancellationTokenSource CancelConnectionStateMachine;
        protected DeviceConnection ConnectionStateMachine;

        protected IPath _pathHelper;

        /// <summary>
        /// Caches the root folder returned by Folder; Logout clears it.
        /// </summary>
        protected IFolder BaseFolder;

        public MyCloudSession(string path)
        {
            Settings = new MyCloudSettings();

            Log = new BaseLog();

            // _pathHelper must be assigned before the PathHelper property is used below, because
            // PathHelper only returns this field.
            _pathHelper = new MyCloudPath();

            // Populate properties from path. //myclouddev:rest:xxxxxxxxxxxxxxxxxxxx:/
            // myclouddev:rest:xxxxxxxxxxxxxxxxxxxx:/Public/Photos
            string[] result = PathHelper.Tokenize(path).ToArray();

            // The first token is split on either directory separator with empty entries dropped,
            // so leading or doubled separators do not shift Identifier and Share.
            string[] parts = result[0].Split(new Char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            Identifier = parts[0];
            if (parts.Length > 1)
            {
                Share = parts[1];
            }

            // With exactly two tokens, Skip(2) is empty and Path.Combine returns an empty string;
            // with one token, Path stays null.
            if (result.Length > 1)
            {
                // Get the path relative to the Share.
                Path = System.IO.Path.Combine(result.Skip(2).ToArray());
            }

            UseSnapshot = false;

            // Absolute paths are rooted at '/', while abstract paths are rooted at the identifier
            // followed by the platform separator.
            PathHelper.AbsoluteRootPath = System.IO.Path.AltDirectorySeparatorChar.ToString();
            PathHelper.AbstractRootPath = parts[0] + System.IO.Path.DirectorySeparatorChar;

            // The full path specified if any at the root of the virtual file system.
            BasePath = path;

            // Identifier needs at least two ':'-separated fields, otherwise parts[1] throws
            // IndexOutOfRangeException. For example, an Identifier of a:b:c yields a DeviceID of
            // b.
            parts = Identifier.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            DeviceID = parts[1];
        }

        #region ISessionMyCloud

        public string DeviceID { get; set; }

        public string Share { get; set; }

        public string Path { get; set; }

        public ISession OrionSession { get; private set; }

        public ISession WebDAVSession { get; private set; }

        public ISession SambaSession { get; private set; }

        public bool UseSnapshot { get; set; }

        #endregion

        /// <summary>
        /// ILog interface.
        /// </summary>
        public ILog Log
        {
            // Creates a BaseLog on demand, so reading Log never returns null, even after it has
            // been set to null.
            get
            {
                if (_log == null)
                {
                    _log = new BaseLog();
                }

                return _log;
            }
            internal set
            {
                _log = value;
            }
        }

        /// <summary>
        /// Writes only when Orion logging is on or the caller forces it. For the local log, NUL
        /// characters are stripped and " Location=" is appended, so message a with location b
        /// becomes "a Location=b". Orion receives the unmodified message and location.
        /// </summary>
        void LogString(string message, string location, bool forceLogging)
        {
            if (Orion.IsLogging || forceLogging)
            {
                string logMessage = string.Format(@"{0}{1}", string.IsNullOrEmpty(message) ? string.Empty : message.Replace("\0", string.Empty), string.IsNullOrEmpty(location) ? string.Empty : " Location=" + location);
                Log.LogMessage(logMessage);

                Orion.LogString(message, location, forceLogging);
            }
        }

        void LogError(string message, string location, bool forceLogging)
        {
            if (Orion.IsLogging || forceLogging)
            {
                string logMessage = string.Format(@"{0}{1}", string.IsNullOrEmpty(message) ? string.Empty : message.Replace("\0", string.Empty), string.IsNullOrEmpty(location) ? string.Empty : " Location=" + location);
                Log.LogError(logMessage);

                Orion.LogError(message, location, forceLogging);
            }
        }

        /// <summary>
        /// Reads the whole stream into memory, decodes it as UTF-8 and logs the text. The text is
        /// passed on with forceLogging false, so it reaches the log only while Orion logging is on.
        /// Copy and decode errors are ignored.
        /// </summary>
        void LogStream(Stream inStream, string location, bool forceLogging)
        {
            if (Orion.IsLogging || forceLogging)
            {
                if (inStream == null)
                {
                    return;
                }

                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    try
                    {
                        inStream.CopyTo(memoryStream);

                        // GetBuffer can be longer than the data actually written, so decoding is
                        // bounded by Length.
                        string request = System.Text.Encoding.UTF8.GetString(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);

                        LogString(request, location, false);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Rewinds the stream whatever happened, so the caller can still read or
                        // send it from the start.
                        inStream.Seek(0, SeekOrigin.Begin);
                    }
                }
            }
        }

        public string DeviceTypeUrn
        {
            get
            {
                return Settings.DeviceTypeUrn;
            }
            set
            {
                // Null or empty values are ignored, so a stored URN cannot be cleared through this
                // setter.
                if (!string.IsNullOrEmpty(value))
                {
                    Settings.DeviceTypeUrn = value;
                }
            }
        }

        public Uri lan
        {
            get
            {
                return Settings.LanUrl;
            }
            set
            {
                // Each of the four URL setters keeps the previous value when the URI text is
                // empty. They write straight into Settings without saving; callers save when
                // needed.
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    Settings.LanUrl = value;
                }
            }
        }

        public Uri lanSecure
        {
            get
            {
                return Settings.SecureLanUrl;
            }
            set
            {
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    Settings.SecureLanUrl = value;
                }
            }
        }

        public Uri wan
        {
            get
            {
                return Settings.WanUrl;
            }
            set
            {
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    Settings.WanUrl = value;
                }
            }
        }

        public Uri wanSecure
        {
            get
            {
                return Settings.SecureWanUrl;
            }
            set
            {
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    Settings.SecureWanUrl = value;
                }
            }
        }

        public uint ConnectionType
        {
            get
            {
                return _connectionType;
            }
            set
            {
                _connectionType = value;
            }
        }

        public ulong FileSizeLimit
        {
            get
            {
                // Both limits report 0 until an Orion session exists.
                if (OrionSession != null)
                {
                    return OrionSession.FileSizeLimit;
                }

                return 0;
            }
        }

        public ulong DataRateLimit
        {
            get
            {
                if (OrionSession != null)
                {
                    return OrionSession.DataRateLimit;
                }

                return 0;
            }
        }

        /// <summary>
        /// Any non-null URL whose host is not a DNS name (an IP address or an unknown host type)
        /// counts as local, and null counts as not local. Login uses this to decide whether to
        /// build a Samba session.
        /// </summary>
        protected bool IsLocal(Uri url)
        {
            if (url != null)
            {
                switch (url.HostNameType)
                {
                    case UriHostNameType.Dns:
                        return false;

                    default:
                    case UriHostNameType.Unknown:
                        break;
                }

                return true;
            }

            return false;
        }

        public Uri Url
        {
            get
            {
                return Settings.Url;
            }
            set
            {
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    try
                    {
                        switch (value.HostNameType)
                        {
                            case UriHostNameType.Dns:
                                wanSecure = new Uri(value.AbsoluteUri.Replace("http:", "https:"));
                                wan = new Uri(value.AbsoluteUri.Replace("https:", "http:"));
                                break;

                            default:
                                lanSecure = new Uri(value.AbsoluteUri.Replace("http:", "https:"));
                                lan = new Uri(value.AbsoluteUri.Replace("https:", "http:"));
                                break;
                        }
                    }
                    catch
                    {
                    }

                    Settings.Url = value;

                    // The new Url is pushed into each existing child session under SyncRoot, so
                    // they all address one endpoint. The settings are saved afterwards, outside
                    // the lock.
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(SyncRoot, ref lockTaken);

                        if (OrionSession != null)
                        {
                            ((ISessionMyCloud)OrionSession).Url = Settings.Url;
                        }

                        if (SambaSession != null)
                        {
                            ((ISessionMyCloud)SambaSession).Url = Settings.Url;
                        }

                        if (WebDAVSession != null)
                        {
                            ((ISessionMyCloud)WebDAVSession).Url = Settings.Url;
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(SyncRoot);
                        }
                    }

                    SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
                }
            }
        }

        public bool useLanSecure
        {
            get
            {
                // The getter re-reads the shared TransportProperties flag on each access, so a
                // value set elsewhere replaces the local copy.
                if (_useLanSecure != TransportProperties.UseLanSecure)
                {
                    _useLanSecure = TransportProperties.UseLanSecure;
                }

                return _useLanSecure;
            }
            set
            {
                // Only an actual change triggers OnUrlChanged with the current lan pair. The
                // shared flag is then written when it differs from the local copy.
                if (_useLanSecure != value)
                {
                    _useLanSecure = value;

                    OnUrlChanged(lan, lanSecure);
                }

                if (_useLanSecure != TransportProperties.UseLanSecure)
                {
                    TransportProperties.UseLanSecure = _useLanSecure;
                }
            }
        }

        public string CentralServerUrl
        {
            get
            {
                return Settings.ServerUrl;
            }
            set
            {
                // Each assignment is persisted immediately, including null or empty values.
                Settings.ServerUrl = value;
                SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
            }
        }

        /// <summary>
        /// Performs an orderly connection between local/physical device or via signed authentication on the cloud.
        /// </summary>
        public void CheckConnectionState()
        {
            // ConnectionSyncRoot is held while clearing earlier outcomes and starting or resuming
            // the state machine. The wait happens outside the lock, so other callers of this
            // method are not blocked for up to five minutes.
            bool lockTaken = false;
            try
            {
                Monitor.Enter(ConnectionSyncRoot, ref lockTaken);

                // Every outcome event is cleared first, so only a signal raised after this call
                // can end the wait below.
                OfflineEvent.Reset();
                UrlChangedEvent.Reset();
                NoUrlChangedEvent.Reset();

                NoConnectEvent.Reset();
                NoAccessEvent.Reset();

                // The state machine is built once and then reused. Logout clears it, so the next
                // call builds a new one with a new cancellation token exposed through
                // CancelConnection.
                if (ConnectionStateMachine == null)
                {
                    IsPendingEvent.Set();

                    CancelConnectionStateMachine = new CancellationTokenSource();
                    CancelConnection = CancelConnectionStateMachine.Token;

                    ConnectionStateMachine = new DeviceConnection(lan, lanSecure, wan, wanSecure, ConnectionType, DeviceLogin, LocalConnectionAvailable, RemoteConnectionAvailable, RedirectUpdate, OnUrlChanged, OnNoUrlChanged, OnIsPending, OnNoAccess, OnNoConnect, OnOffline);
                    ConnectionStateMachine.LogString = LogString;
                }

                if (ConnectionStateMachine != null)
                {
                    ConnectionStateMachine.enterForeground();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ConnectionSyncRoot);
                }
            }

            // WaitAny returns the lowest signalled index, so cancellation outranks offline, no
            // access and no connect, and those outrank the two URL results. The 300000 ms timeout
            // is five minutes.
            WaitHandle[] waitingForEither = new WaitHandle[] { CancelConnection.WaitHandle, OfflineEvent, NoAccessEvent, NoConnectEvent, UrlChangedEvent, NoUrlChangedEvent };
            switch (WaitHandle.WaitAny(waitingForEither, 300000))
            {
                case 0:
                    // cancel
                    throw new OperationCanceledException();

                case 1:
                    // offline
                    throw new OfflineException();

                case 2:
                    // no access
                    throw new InvalidUserException();

                case 3:
                    // no connect
                    throw new ConnectionException();

                // A timeout raises the transport's own TimeoutException type, not
                // System.TimeoutException.
                case WaitHandle.WaitTimeout:
                    throw new WDTransport.Extensions.TimeoutException();

                // Both URL outcomes return normally, and the caller proceeds with whatever Url is
                // now stored.
                case 4:
                    // set url
                    break;

                case 5:
                    // no set url
                    break;
            }
        }

        /// <summary>
        /// Check to see if there are valid credentials.
        /// </summary>
        /// <returns>Whether or not the device user has valid authentication credentials.</returns>
        public bool HasValidCredentials
        {
            get
            {
                return GetHasValidCredentials();
            }
        }

        public string DataPath { get; set; }

        /// <summary>
        /// Each handler sets its event, which releases a waiting CheckConnectionState, and logs the
        /// transition.
        /// </summary>
        private void OnIsPending()
        {
            IsPendingEvent.Set();
            Log.LogMessage("OnIsPending");
        }

        private void OnNoAccess()
        {
            NoAccessEvent.Set();
            Log.LogMessage("OnNoAccess");
        }

        private void OnNoConnect()
        {
            NoConnectEvent.Set();
            Log.LogMessage("OnNoConnect");
        }

        private void OnOffline()
        {
            OfflineEvent.Set();
            Log.LogMessage("OnOffline");
        }

        private void OnNoUrlChanged()
        {
            NoUrlChangedEvent.Set();
            Log.LogMessage("NoUrlChangedEvent");
        }

        /// <summary>
        /// Selects the active Url. A DNS host always uses the secure URL; any other host uses the
        /// secure one only when useLanSecure is on. The finally block signals UrlChangedEvent even
        /// if assigning Url throws, so a waiter is still released. A null url signals nothing.
        /// </summary>
        private void OnUrlChanged(Uri url, Uri urlSecure)
        {
            if (url != null)
            {
                try
                {
                    switch (url.HostNameType)
                    {
                        case UriHostNameType.Dns:
                            Url = urlSecure;
                            break;

                        default:
                            Url = useLanSecure ? urlSecure : url;
                            break;
                    }
                }
                finally
                {
                    UrlChangedEvent.Set();
                    Log.LogMessage(string.Format("OnUrlChanged - {0}", url.ToString()));
                }
            }
        }

        #region ConnectionStates

        /// <summary>
        /// Trial login against the device at url using the stored DeviceUser credentials. Success
        /// calls authenticationSuccess and an HTTP 401 calls authenticationFail. Any other
        /// exception, including one thrown by a callback, is logged and reported through
        /// connectFail.
        /// </summary>
        protected void DeviceLogin(Uri url, Action authenticationSuccess, Action authenticationFail, Action connectFail)
        {
            try
            {
                try
                {
                    OrionFactory factory = new OrionFactory();

                    // The Orion instance sends its log output to this session's logging helpers.
                    // It is disposed right after Login and is not kept as OrionSession.
                    using (Orion orion = Orion.CreateInstanceById(DeviceTypeUrn, url, DeviceUser, DeviceUserAuthCode.ConvertToUnsecureString(), 300000))
                    {
                        orion.ActionLogString = LogString;
                        orion.ActionLogError = LogError;
                        orion.ActionLogStream = LogStream;
                        orion.Login();

                        authenticationSuccess();
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        /// Remote device rejected or not linked credentials (auth json)
                        authenticationFail();
                    }
                    else
                    {
                        /// Remote device not contactable or not accepting calls.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(string.Format("DeviceLogin - {0}", ex.Message));
                connectFail();
            }
        }

        /// <summary>
        /// Runs a UPnP search for devices of type DeviceTypeUrn and does nothing when that is
        /// empty. When a device's serial number equals DeviceID, lan and lanSecure are rebuilt from
        /// its IP on ports 80 and 443, ConnectionType is set to 0 and the search stops. All
        /// discovery errors are swallowed, so callers detect success only by comparing lan
        /// afterwards.
        /// </summary>
        protected void LocalDiscovery()
        {
            WDUPnP.UPnP.DeviceAddedDelegate deviceAdded;
            if (!string.IsNullOrEmpty(DeviceTypeUrn))
            {
                WDUPnP.UPnP discover = null;
                // discover is captured by the handler and assigned before the handler is attached,
                // so it is set whenever the handler can fire.
                deviceAdded = delegate (WDUPnP.Device device)
                {
                    try
                    {
                        if (string.Equals(device.SerialNumber, DeviceID))
                        {
                            lan = new Uri(string.Format("http://{0}:{1}", device.IP, 80));
                            lanSecure = new Uri(string.Format("https://{0}:{1}", device.IP, 443));

                            ConnectionType = 0x00;

                            discover.Stop();
                        }
                    }
                    catch
                    {
                    }
                };

                try
                {
                    discover = new WDUPnP.UPnP();
                    discover.DeviceAdded += deviceAdded;
                    discover.DiscoverDeviceTypes = new string[] { DeviceTypeUrn };
                    discover.Refresh(true, true);
                }
                catch
                {
                }
                finally
                {
                    // The handler is detached after Refresh returns, so later discovery events no
                    // longer change lan.
                    if (discover != null)
                    {
                        discover.DeviceAdded -= deviceAdded;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the central server for the device record, rebuilds all four URLs from it and
        /// compares them with the state machine's current values. It then either reports no change,
        /// or pushes the new values through the setter callbacks and reports a change. A 401
        /// reports redirectAuthenticationFail. Other server errors fall back to LocalDiscovery,
        /// where a changed lan pair still counts as a URL change. Every remaining failure is logged
        /// and reported through connectFail.
        /// </summary>
        protected void RedirectUpdate(Uri currentLanUri, Uri currentSecureLanUri, Uri currentWanUri, Uri currentSecureWanUri, uint currentConnectionType, Action urlChange, Action noUrlChange, Action redirectAuthenticationFail, Action connectFail, Action<Uri> setLanUrl, Action<Uri> setSecureLanUrl, Action<Uri> setWanUrl, Action<Uri> setSecureWanUrl, Action<uint> setConnection)
        {
            try
            {
                try
                {
                    // Get the public interface from the cloud with the credentials.
                    using (var centralServer = new OrionCentralServer(CentralServerUrl))
                    {
                        centralServer.ActionLogString = LogString;
                        centralServer.ActionLogError = LogError;
                        centralServer.ActionLogStream = LogStream;

                        DeviceUser user = centralServer.DeviceUser(DeviceUser, DeviceUserAuthCode.ConvertToUnsecureString());

                        // A renamed device updates FriendlyName, and the settings are saved at
                        // once.
                        if (!string.Equals(FriendlyName, user.Device.Name))
                        {
                            FriendlyName = user.Device.Name;
                            SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
                        }

                        // LAN URLs are rebuilt only when the record carries a local IP, and each
                        // one only when its port is non-zero. Otherwise the previous lan values
                        // remain and may still equal the current ones.
                        if (!string.IsNullOrEmpty(user.Device.LocalIp))
                        {
                            if (user.Device.LocalHttpPort != 0)
                            {
                                lan = new Uri(string.Format("http://{0}:{1}", user.Device.LocalIp, user.Device.LocalHttpPort));
                            }

                            if (user.Device.LocalHttpsPort != 0)
                            {
                                lanSecure = new Uri(string.Format("https://{0}:{1}", user.Device.LocalIp, user.Device.LocalHttpsPort));
                            }
                        }

                        wan = new Uri(string.Format("http://{0}.{1}.{2}:{3}", user.Device.Name, user.Device.UserSubDomain, user.Device.ServerDomain, user.Device.HttpPort));
                        wanSecure = new Uri(string.Format("https://{0}.{1}.{2}:{3}", user.Device.Name, user.Device.UserSubDomain, user.Device.ServerDomain, user.Device.HttpsPort));

                        ConnectionType = user.Device.Connection;
                    }

                    // Uri equality compares values, not references, so URLs rebuilt from identical
                    // text count as unchanged.
                    if (lan == currentLanUri && lanSecure == currentSecureLanUri && wan == currentWanUri && wanSecure == currentSecureWanUri)
                    {
                        // No change to device url.
                        noUrlChange();
                    }
                    else
                    {
                        /// Update the url over the one in memory.
                        bool lockTaken = false;
                        try
                        {
                            // The setter callbacks and urlChange run under SyncRoot, so no other
                            // Url update interleaves with them. Monitor is re-entrant, so a
                            // callback that reaches the Url setter on this thread can take
                            // SyncRoot again.
                            Monitor.Enter(SyncRoot, ref lockTaken);

                            setLanUrl(lan);
                            setSecureLanUrl(lanSecure);
                            setWanUrl(wan);
                            setSecureWanUrl(wanSecure);
                            setConnection(ConnectionType);

                            urlChange();

                            SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(SyncRoot);
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Remote device rejected or not linked credentials (auth json)
                        redirectAuthenticationFail();
                    }
                    else
                    {
                        /// Remote device not contactable or not accepting calls.
                        LocalDiscovery();

                        // Discovery found the device on the LAN if either lan value now differs;
                        // only the LAN pair is pushed. Otherwise the original WebException is
                        // rethrown and ends in connectFail.
                        if (lan != currentLanUri || lanSecure != currentSecureLanUri)
                        {
                            setLanUrl(lan);
                            setSecureLanUrl(lanSecure);

                            urlChange();

                            SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(string.Format("RedirectUpdate - {0}", ex.Message));
                connectFail();
            }
        }

        /// <summary>
        /// Checks general internet reachability with one ping to a fixed public host. Any exception
        /// yields false.
        /// </summary>
        protected bool RemoteConnectionAvailable()
        {
            bool result = false;

            try
            {
                using (Ping pingSender = new Ping())
                {
                    result = pingSender.Send("www.google.com").Status == IPStatus.Success;
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Reports only whether some network interface is up, not whether the device can be
        /// reached.
        /// </summary>
        protected bool LocalConnectionAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public CancellationToken CancelConnection { get; set; }

        #endregion ConnectionStates

        /// <summary>
        /// Credential callbacks for the child sessions: Orion reads the stored "DeviceUser" entry
        /// and Samba reads the "User" entry. They return false when nothing is stored under that
        /// key, and neither uses the session argument.
        /// </summary>
        bool RequestOrionCredentials(ISession session, Action<string> setDeviceUser, Action<SecureString> setDeviceUserAuthCode)
        {
            Tuple<string, SecureString> credentials = Settings.GetCredentials("DeviceUser");
            if (credentials != null)
            {
                setDeviceUser(credentials.Item1);
                setDeviceUserAuthCode(credentials.Item2);
                return true;
            }

            return false;
        }

        bool RequestSambaCredentials(ISession session, Action<string> setDeviceUser, Action<SecureString> setDeviceUserAuthCode)
        {
            Tuple<string, SecureString> credentials = Settings.GetCredentials("User");
            if (credentials != null)
            {
                setDeviceUser(credentials.Item1);
                setDeviceUserAuthCode(credentials.Item2);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when there is no Orion session or when its Login succeeds. A failed login
        /// is logged and returns false instead of throwing.
        /// </summary>
        private bool TryOrionSessionLogin()
        {
            bool result = false;

            try
            {
                if (OrionSession != null)
                {
                    ((ISessionAuthentication)OrionSession).Login();
                }

                result = true;
            }
            catch (Exception ex)
            {
                Log.LogException(MethodInfo.GetCurrentMethod(), ex, new object[0]);
            }

            return result;
        }

        /// <summary>
        /// Disposal errors are ignored and the property is always cleared, so a failing session
        /// cannot prevent a new one from being created.
        /// </summary>
        void CleanUpSambaSession()
        {
            if (SambaSession != null)
            {
                try
                {
                    SambaSession.Dispose();
                }
                catch
                {
                }
                finally
                {
                    SambaSession = null;
                }
            }
        }

        #region ISessionAuthentication

        public void Login()
        {
            // Any outcome raised by CheckConnectionState (cancel, offline, no access, no connect,
            // timeout) propagates before a child session is created.
            CheckConnectionState();

            // The Orion session is created once and kept until Logout. A repeated Login skips
            // straight to the refresh and the Samba step below.
            if (OrionSession == null)
            {
                string path = MyCloudPath.ToOrionPath(BasePath);
                // The child comes from SessionFactory using the Orion form of BasePath. It must
                // implement ISessionMyCloud, otherwise Login throws.
                ISessionMyCloud orionSession = SessionFactory.GetSession(path, null) as ISessionMyCloud;
                if (orionSession != null)
                {
                    orionSession.DataPath = DataPath;

                    orionSession.Authorize(RequestOrionCredentials);

                    // Other session will be using this connection.
                    if (Url != null)
                    {
                        orionSession.Url = Url;
                    }
                }
                else
                {
                    throw new Exception("Unable to create an Orion Session.");
                }

                // The child's log delegates are redirected to this session's log, so all output
                // ends up in one place.
                if (orionSession.Log != null && Log != null)
                {
                    orionSession.Log.LogException = Log.LogException;
                    orionSession.Log.LogError = Log.LogError;
                    orionSession.Log.LogMessage = Log.LogMessage;
                }

                /// Update the session.
                OrionSession = orionSession;

                Log.LogMessage(string.Format("Orion session created. {0} = {1} = {2}", Identifier, Url != null ? Url.ToString() : string.Empty, FriendlyName));

                ((ISessionAuthentication)OrionSession).Login();
            }

            /// Check for updated information.
            /// Nothing major happens if in fails.
            try
            {
                // Best-effort refresh of the device name and connection type. Any failure is
                // swallowed, and the stored values stay as they are.
                using (var centralServer = new OrionCentralServer(CentralServerUrl))
                {
                    DeviceUser user = centralServer.DeviceUser(DeviceUser, DeviceUserAuthCode.ConvertToUnsecureString());
                    if (!string.Equals(FriendlyName, user.Device.Name))
                    {
                        FriendlyName = user.Device.Name;
                        SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
                    }

                    ConnectionType = user.Device.Connection;
                }
            }
            catch
            {
            }

            // FriendlyRootPath is replaced only when a name is known; otherwise the earlier value
            // remains.
            if (!string.IsNullOrEmpty(FriendlyName))
            {
                PathHelper.FriendlyRootPath = FriendlyName + System.IO.Path.AltDirectorySeparatorChar;
            }

            // Samba is used only for a local (non-DNS) Url. CleanUpSambaSession leaves
            // SambaSession null, so each local Login rebuilds it with the current Url and the
            // stored "User" credentials.
            if (IsLocal(Url))
            {
                CleanUpSambaSession();
                if (SambaSession == null)
                {
                    try
                    {
                        string path = MyCloudPath.ToSambaPath(BasePath);
                        ISessionMyCloud samba = SessionFactory.GetSession(path, null) as ISessionMyCloud;
                        if (samba != null)
                        {
                            if (samba.Log != null && Log != null)
                            {
                                samba.Log.LogException = Log.LogException;
                                samba.Log.LogError = Log.LogError;
                                samba.Log.LogMessage = Log.LogMessage;
                            }

                            samba.DataPath = DataPath;

                            samba.Url = Url;

                            samba.Authorize(RequestSambaCredentials);
                            samba.Login();

                            SambaSession = samba;

                            Log.LogMessage(string.Format("Samba session created. {0} = {1}", Folder.TransportPath, SambaSession.PathHelper.GetAbsolutePathRoot(SambaSession.Folder.TransportPath)));
                        }
                    }
                    catch (AccessDeniedException ex)
                    {
                        // Access denied is treated as fatal and rethrown after cleanup. Any other
                        // Samba failure is logged, and Login completes with Orion alone.
                        Log.LogException(MethodInfo.GetCurrentMethod(), ex, new object[0]);
                        CleanUpSambaSession();

                        throw;
                    }
                    catch (Exception ex)
                    {
                        CleanUpSambaSession();
                        Log.LogMessage("Unable to create an Samba session.");
                        Log.LogException(MethodInfo.GetCurrentMethod(), ex, new object[0]);
                    }
                }
            }
        }

        public void Logout()
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(SyncRoot, ref lockTaken);

                // Cancelling signals the first handle CheckConnectionState waits on, so a pending
                // wait ends with OperationCanceledException. Clearing the state machine, the child
                // sessions and BaseFolder lets the next Login and the next Folder access start
                // fresh.
                if (CancelConnectionStateMachine != null)
                {
                    CancelConnectionStateMachine.Cancel();
                }

                CancelConnectionStateMachine = null;
                ConnectionStateMachine = null;

                if (OrionSession != null)
                {
                    OrionSession.Dispose();
                    OrionSession = null;
                }

                if (WebDAVSession != null)
                {
                    WebDAVSession.Dispose();
                    WebDAVSession = null;
                }

                if (SambaSession != null)
                {
                    SambaSession.Dispose();
                    SambaSession = null;
                }

                BaseFolder = null;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(SyncRoot);
                }
            }
        }

        public Task<bool> HasValidCredentialsTask()
        {
            // Runs the local credential check on a thread-pool task; no network call is involved.
            Task<bool> result = Task.Factory.StartNew(() =>
            {
                return GetHasValidCredentials();
            });

            return result;
        }

        public SecureString DeviceUserAuthCode
        {
            get
            {
                // DeviceUserAuthCode and DeviceUser both read the stored "DeviceUser" entry on
                // every access. They reflect Authorize and SetCredentials immediately and are null
                // when nothing is stored.
                Tuple<string, SecureString> credentials = Settings.GetCredentials("DeviceUser");
                if (credentials != null)
                {
                    return credentials.Item2;
                }

                return null;
            }
        }

        public string DeviceUser
        {
            get
            {
                Tuple<string, SecureString> credentials = Settings.GetCredentials("DeviceUser");
                if (credentials != null)
                {
                    return credentials.Item1;
                }

                return null;
            }
        }

        protected bool GetHasValidCredentials()
        {
            // Valid only means that a non-empty auth code is stored; the credentials are not
            // checked against any server here.
            if (DeviceUserAuthCode == null || DeviceUserAuthCode.Length == 0)
            {
                return false;
            }

            return true;
        }

        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            string deviceUser = string.Empty;
            SecureString deviceUserAuthCode = new SecureString();

            Action<string> setDeviceUser = (string x) => { deviceUser = x; };
            Action<SecureString> setDeviceUserAuthCode = (SecureString x) => { deviceUserAuthCode = x; };
            // The callback fills the user and code through the two setters. On success they are
            // stored under "DeviceUser" and saved, and NoAccessEvent is cleared so an earlier
            // no-access result does not persist. A false return throws UnauthorizedAccessException
            // and leaves the stored credentials unchanged.
            if (requestCredentials(this, setDeviceUser, setDeviceUserAuthCode))
            {
                SetCredentials("DeviceUser", new Tuple<string, string>(deviceUser, deviceUserAuthCode.ConvertToUnsecureString()));
                SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);

                // Force and validate all.
                NoAccessEvent.Reset();
            }
            else
            {
                throw new UnauthorizedAccessException();
            }
        }

        #endregion

        #region ISession

        public string Identifier { get; set; }

        /// <summary>
        /// User friendly name of device.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                return Settings.FriendlyName;
            }
            private set
            {
                // Writes into Settings without saving; the callers in this class save the settings
                // themselves.
                Settings.FriendlyName = value;
            }
        }

        /// <summary>
        /// Full path to if the device.
        /// </summary>
        public string BasePath { get; set; }

        public IPath PathHelper
        {
            get
            {
                return _pathHelper;
            }
        }

        public IFolder Folder
        {
            get
            {
                // The root folder is created on first access with an empty relative path and
                // reused until Logout clears it.
                if (BaseFolder == null)
                {
                    BaseFolder = new MyCloudFolder(this, string.Empty);
                }

                return BaseFolder;
            }
        }

        public Version VersionInfo
        {
            get
            {
                if (OrionSession != null)
                {
                    return OrionSession.VersionInfo;
                }

                // Without an Orion session this returns an empty Version, which reads as 0.0.
                return new Version();
            }
        }

        public IStorageInfo StorageInfo
        {
            get
            {
                // Storage figures come from Samba when it exists, otherwise from Orion, otherwise
                // from an empty MyCloudStorageInfo.
                if (SambaSession != null)
                {
                    return SambaSession.StorageInfo;
                }
                else if (OrionSession != null)
                {
                    return OrionSession.StorageInfo;
                }

                return new MyCloudStorageInfo();
            }
        }

        public IBlacklist Blacklist
        {
            get
            {
                if (OrionSession != null)
                {
                    return OrionSession.Blacklist;
                }

                // Without an Orion session there is no blacklist, and callers receive null.
                return null;
            }
        }

        /// <summary>
        /// Key/Value object.
        /// </summary>
        public object Tag { get; set; }

        public IFolder Snapshot(bool enlistWriters = false)
        {
            if (OrionSession != null)
            {
                return OrionSession.Snapshot(enlistWriters);
            }

            // Snapshots need the Orion session, so this throws NotSupportedException before Login
            // or after Logout.
            throw new NotSupportedException();
        }

        public IJournal CreateJournal()
        {
            // Each call returns a new journal bound to this session.
            return new MyCloudJournal(this);
        }

        #region IDisposable Members

        private bool IsDisposed { get; set; }

        ~MyCloudSession()
        {
            Dispose(false);
        }

        /// <summary>
        /// Default implementation of IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Default implementation of IDisposable.
        /// </summary>
        /// <param name="isDisposing">Whether or not this object is disposing.</param>
        protected virtual void Dispose(bool isDisposing)
        {
            // The finalizer passes false, so Logout, which touches other managed objects, runs
            // only from Dispose. The IsDisposed flag makes repeated calls harmless, and errors
            // from Logout are ignored.
            if (!IsDisposed)
            {
                if (isDisposing)
                {
                    try
                    {
                        Logout();
                    }
                    catch
                    {
                    }
                }

                // Indicate that the instance has been disposed.
                IsDisposed = true;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// System.Configuration.Configuration reference to an open configuration file.
        /// </summary>
        [Obsolete("Use MyCloudSettings Settings property", true)]
        public System.Configuration.Configuration SessionConfiguration { get; set; }

        internal string SettingsFile { get; set; }

        internal MyCloudSettings Settings { get; set; }

        public void SetCredentials(string id, Tuple<string, string> credentials)
        {
            // The pair is stored in Settings and saved at once. GetCredentials returns the stored
            // pair in its unsecured string form.
            Settings.SetCredentials(id, credentials);

            SessionConfigurationHelper.SaveSettings<MyCloudSettings>(SettingsFile, Settings);
        }

        public Tuple<string, string> GetCredentials(string id)
        {
            return Settings.GetCredentialsUnsecure(id);
        }
    }
}
