//
//  ConnectionStateDetect.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;
    using System.Threading.Tasks;

    internal class ConnectionStateDetect : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {
            // Publish the pending marker first so callers stop using the previous address while
            // detection runs.
            connection.OnUrlIsPending();
            // Detection needs at least one path; with neither, no login result would ever arrive.
            if (!connection.remoteConnectionAvailable() && !connection.localConnectionAvailable()) {
                // no access to device and no wifi signal, so expect no authentication updates
                // and just wait.
                connection.notReachable();
                return;
            }

            // we have a signal, so start LAN and WAN authentication
            {
                // Both logins share the connection's cancellation token, so cancelling it stops
                // whichever attempt has not started.
                var cts = connection.CTS;
                // LAN and WAN logins run in parallel and race: the first result to arrive decides
                // the next state. A LAN success is handled by the base class and moves to Lan. The
                // same callback is passed for both failure slots.
                Task.Factory.StartNew(
                    () => connection.login(
                        connection.lanSecureURL,
                        connection.lanAuthenticationSuccess,
                        connection.lanAuthenticationFail,
                        connection.lanAuthenticationFail),
                    cts.Token);

                Task.Factory.StartNew(
                    () => connection.login(
                        connection.wanSecureURL,
                        connection.wanAuthenticationSuccess,
                        connection.wanAuthenticationFail,
                        connection.wanAuthenticationFail),
                    cts.Token);
            }
        }

        /// <summary>
        /// Not acted on here; the login callbacks decide the outcome.
        /// </summary>
        public override void connectFail(DeviceConnection connection) {
            // while detecting url, connect fail is ignored and will be resolved
            // when the authentication fails or success.
        }

        /// <summary>
        /// A LAN failure can arrive before the WAN result. Pending then still accepts WAN success
        /// or failure.
        /// </summary>
        public override void lanAuthenticationFail(DeviceConnection connection) {
            // in this state, it means we can't detect LAN connection.
            // assume that WAN access has not been verified on this WiFi
            changeState(connection, ConnectionStatePendingAccessVerification.sharedInstance);
        }

        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // in this state, it means we can connect directly over the internet
            changeState(connection, ConnectionStateWan.sharedInstance);
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // in this state, it means that we can't contact the remote access
            // punt to the requesting remote access
            changeState(connection, ConnectionStatePendingAccessVerification.sharedInstance);
        }
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // Ignored.
        }

        public override void urlChange(DeviceConnection connection) {
            // Ignored.
        }
        public override void noUrlChange(DeviceConnection connection) {
            // Ignored.
        }

        public override Uri url(DeviceConnection connection) {
            return UriConnectionExtensions.URLPending;
        }
        public override Uri urlSecure(DeviceConnection connection) {
            return UriConnectionExtensions.URLPending;
        }

        public override uint debugColor {
            get { return 0xffffa500; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateDetect();
    }
} // namespace WDTransportMyCloud.ConnectionStates
