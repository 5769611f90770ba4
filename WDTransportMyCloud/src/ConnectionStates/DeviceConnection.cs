/*
 * Keeps a device's LAN and WAN addresses, its connection type and its login and redirect
 * callbacks, and passes each connection event to a current ConnectionState object that decides
 * what happens next. Every public event method takes the same lock, logs the event, and calls the
 * matching method on the current state with this connection as the argument; the state may then
 * call changeState, the URL setters or the On… notifiers. Construction ends by entering
 * ConnectionStateDetect.sharedInstance. The extension class gives relative marker URIs such as
 * "pending" and "offline" that can stand in for a real address, with checks that match a Uri
 * against them.
 */
using System;
using System.Threading;
namespace WDTransportMyCloud.ConnectionStates {
public class DeviceConnection
    {
        /// <summary>
        /// Called with the formatted message, an empty string and false; when null, tracing is
        /// skipped.
        /// </summary>
        public System.Action<string, string, bool> LogString;

        protected void TraceEvent(string e)
        {
            if(LogString != null)
                LogString(string.Format("Event - {0}", e), string.Empty, false);
        }

        protected void TraceState(string s)
        {
            if(LogString != null)
                LogString(string.Format("State - {0}", s), string.Empty, false);
        }

        /// <summary>
        /// Guards _state, the four URLs, connectionType and _cts. Monitor locks are reentrant, so a
        /// state that calls changeState or a setter from inside an event method on the same thread
        /// does not deadlock.
        /// </summary>
        object _syncRoot = new object();

        /// <summary>
        /// The first state is a shared singleton, so states are handed the connection on every call
        /// and per-connection data lives here.
        /// </summary>
        private ConnectionState _state;

        internal Uri lanURL { get; private set; }

        internal Uri lanSecureURL { get; private set; }

        internal Uri wanURL { get; private set; }

        internal Uri wanSecureURL { get; private set; }

        internal uint connectionType { get; private set; }

        internal LoginAction<Uri, Action, Action, Action> login { get; private set; }
        internal RedirectUpdateAction<Uri, Uri, Uri, Uri, uint, Action, Action, Action, Action, Action<Uri>, Action<Uri>, Action<Uri>, Action<Uri>, Action<uint>> redirectUpdate { get; private set; }

        /// <summary>
        /// The properties have private setters, so these delegates are how code outside the class
        /// replaces the URLs or connection type; each one takes _syncRoot before writing.
        /// </summary>
        internal System.Action<Uri> setLanUrl;
        internal System.Action<Uri> setSecureLanUrl;
        internal System.Action<Uri> setWanUrl;
        internal System.Action<Uri> setSecureWanUrl;
        internal System.Action<uint> setConnectionType;

        internal Func<bool> localConnectionAvailable { get; private set; }
        internal Func<bool> remoteConnectionAvailable { get; private set; }

        /// <summary>
        /// cancels previous operations
        /// </summary>
        /// <returns>New CTS</returns>
        internal CancellationTokenSource CTS
        {
            // Reading the property has a side effect: each read cancels the source from the
            // previous read. Reading it twice in a row cancels the first token, so callers should
            // read once and keep the result.
            get
            {
                lock(_syncRoot)
                {
                    if(_cts != null)
                    {
                        _cts.Cancel();
                    }
                    _cts = new CancellationTokenSource();
                    return _cts;
                }
            }
        }

        #region UrlEvents
        /// <summary>
        /// Starting each event with an empty delegate means the On… methods can raise it without a
        /// null check, even when the constructor got no handler.
        /// </summary>
        private event UrlChanged<Uri, Uri> UrlChanged = delegate { };
        private event NoUrlChanged NoUrlChanged = delegate { };
        private event UrlIsPending UrlIsPending    = delegate { };
        private event UrlNoAccess UrlNoAccess = delegate { };
        private event UrlNoConnect UrlNoConnect = delegate { };
        private event UrlOffline UrlOffline = delegate { };

        internal void OnUrlChanged(Uri url, Uri urlSecure)
        {
            UrlChanged(url, urlSecure);
        }

        internal void OnUrlIsPending()
        {
            UrlIsPending();
        }

        internal void OnUrlNoAccess()
        {
            UrlNoAccess();
        }

        internal void OnUrlNoConnect()
        {
            UrlNoConnect();
        }

        internal void OnUrlOffline()
        {
            UrlOffline();
        }
        #endregion
      
		public DeviceConnection(Uri lanURL, Uri lanSecureURL, 
            Uri wanURL, Uri wanSecureURL, uint connectionType,
            LoginAction<Uri, Action, Action, Action> login,
            Func<bool> localConnectionAvailable,
            Func<bool> remoteConnectionAvailable, 
            RedirectUpdateAction<Uri, Uri, Uri, Uri, uint, Action, Action, Action, Action, Action<Uri>, Action<Uri>, Action<Uri>, Action<Uri>, Action<uint>> redirectUpdate,
            UrlChanged<Uri, Uri> UrlChanged = null,
            NoUrlChanged NoUrlChanged = null,
            UrlIsPending UrlIsPending = null,
            UrlNoAccess UrlNoAccess = null,
            UrlNoConnect UrlNoConnect = null,
            UrlOffline UrlOffline = null
            )
		{
            // Setters are built first so they exist before the initial state's enter runs at the
            // end of the constructor.
            setLanUrl = (Uri x) => { lock(_syncRoot) { this.lanURL = x; } };
            setSecureLanUrl = (Uri x) => { lock(_syncRoot) { this.lanSecureURL = x; } };
            setWanUrl = (Uri x) => { lock(_syncRoot) { this.wanURL = x; } };
            setSecureWanUrl = (Uri x) => { lock(_syncRoot) { this.wanSecureURL = x; } };
            setConnectionType = (uint x) => { lock(_syncRoot) { this.connectionType = x; } };
            // Only handlers that were supplied are added; a null argument leaves just the empty
            // delegate.
            if(UrlChanged != null)
                this.UrlChanged += UrlChanged;
            if(UrlIsPending != null)
                this.UrlIsPending += UrlIsPending;
            if(UrlNoAccess != null)
                this.UrlNoAccess += UrlNoAccess;
            if(UrlNoConnect != null)
                this.UrlNoConnect += UrlNoConnect;
            if(UrlOffline != null)
                this.UrlOffline += UrlOffline;
            if(NoUrlChanged != null)
                this.NoUrlChanged += NoUrlChanged;

            this.lanURL = lanURL;
            this.lanSecureURL = lanSecureURL;
            this.wanURL = wanURL;
            this.wanSecureURL = wanSecureURL;
            this.connectionType = connectionType;
            this.login = login;
            this.localConnectionAvailable = localConnectionAvailable;
            this.remoteConnectionAvailable = remoteConnectionAvailable;
            this.redirectUpdate = redirectUpdate;

            // This comes last so that enter sees every field, callback and event handler already
            // assigned.
            _state = ConnectionStateDetect.sharedInstance;
            _state.enter(this);
		}

        private CancellationTokenSource _cts;

        /// <summary>
        /// Every event method follows the same pattern: lock, trace, then let the current state
        /// react. Because the lock is held, a second thread's event waits until any state change
        /// triggered by this one has finished.
        /// </summary>
        public void enterForeground()
        {
            lock(_syncRoot)
            {
                TraceEvent("enterForeground");
                _state.enterForeground(this);
            }
        }

        public void reachable()
        {
            lock(_syncRoot)
            {
                TraceEvent("reachable");
                _state.reachable(this);
            }
        }

        public void notReachable()
        {
			lock(_syncRoot)
			{
                TraceEvent("notReachable");
                _state.notReachable(this);
			}
        }

        public void connectFail()
        {
			lock(_syncRoot)
			{
                TraceEvent("connectFail");
                _state.connectFail(this);
			}
        }

        public void lanAuthenticationSuccess()
        {
			lock(_syncRoot)
			{
                TraceEvent("lanAuthenticationSuccess");
                _state.lanAuthenticationSuccess(this);
			}
        }

        public void lanAuthenticationFail()
        {
			lock(_syncRoot)
			{
                TraceEvent("lanAuthenticationFail");
                _state.lanAuthenticationFail(this);
			}
        }

        public void wanAuthenticationSuccess()
        {
			lock(_syncRoot)
			{
                TraceEvent("wanAuthenticationSuccess");
                _state.wanAuthenticationSuccess(this);
			}
        }

        public void wanAuthenticationFail()
        {
			lock(_syncRoot)
			{
                TraceEvent("wanAuthenticationFail");
                _state.wanAuthenticationFail(this);
			}
        }

        public void redirectAuthenticationFail()
        {
			lock(_syncRoot)
			{
                TraceEvent("redirectAuthenticationFail");
                _state.redirectAuthenticationFail(this);
			}
        }

        public void urlChange()
        {
			lock(_syncRoot)
			{
                TraceEvent("urlChange");
                _state.urlChange(this);
			}
        }

        public void noUrlChange()
        {
			lock(_syncRoot)
			{
                TraceEvent("noUrlChange");
                _state.noUrlChange(this);
			}
        }

        /// <summary>
        /// The result comes from the current state, not directly from the stored fields. The marker
        /// URIs below give a state a way to report a status in place of an address; test them with
        /// isPending and the related checks.
        /// </summary>
        public Uri url()
        {
			lock(_syncRoot)
			{
                TraceEvent("read url");
                return _state.url(this);
			}
        }

        public Uri urlSecure()
        {
			lock(_syncRoot)
			{
                TraceEvent("urlSecure");
                return _state.urlSecure(this);
			}
        }

        /// <summary>
        /// A value supplied by the current state, read under the lock so it matches the state that
        /// is current at that moment.
        /// </summary>
        public uint debugColor
        {
            get 
            {
                lock(_syncRoot)
                {
                    return _state.debugColor;
                }
            }
        }

        internal void changeState(ConnectionState state)
        {
            lock(_syncRoot)
            {
                // Asking for the state already in place does nothing: enter is not run again and
                // no state line is traced. For a different state, enter runs before the trace, so
                // any trace emitted inside enter appears before the "State - …" line.
                if(!state.Equals(_state))
                {
                    _state = state;
                    _state.enter(this);
                    TraceState(_state.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Relative URIs built from these constants mark connection status rather than a reachable
    /// address.
    /// </summary>
    public static class UriConnectionExtensions
    {
        public const string PENDING = "pending";
        public const string OFFLINE = "offline";
        public const string NOACCESS = "noaccess";
        public const string NOCONNECT = "noconnect";

        /// <summary>
        /// Matches only when the URI's string form is exactly "pending", compared case-sensitively.
        /// An absolute address never matches, and a null uri throws because ToString is called on
        /// it.
        /// </summary>
        public static bool isPending(this Uri uri)
        {
            return uri.ToString().Equals(PENDING);
        }

        public static bool isOffline(this Uri uri)
        {
            return uri.ToString().Equals(OFFLINE);
        }

        public static bool isNoAccess(this Uri uri)
        {
            return uri.ToString().Equals(NOACCESS);
        }

        public static bool isNoConnect(this Uri uri)
        {
            return uri.ToString().Equals(NOCONNECT);
        }

        #region connection state URLs
        /// <summary>
        /// Each read builds a new Uri, so compare results with isPending and the related checks
        /// rather than by reference.
        /// </summary>
        public static Uri URLPending
        {
            get { return new Uri(PENDING, UriKind.Relative); }
        }

        public static Uri URLOffline
        {
            get { return new Uri(OFFLINE, UriKind.Relative); }
        }

        public static Uri URLNoAccess
        {
            get { return new Uri(NOACCESS, UriKind.Relative); }
        }

        public static Uri URLNoConnect
        {
            get { return new Uri(NOCONNECT, UriKind.Relative); }
        }
        #endregion

    }
}
