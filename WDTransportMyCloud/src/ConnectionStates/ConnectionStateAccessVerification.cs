//
//  ConnectionStateAccessVerification.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    /// <summary>
    /// Asks the server to confirm remote access after both LAN and WAN logins failed. Unlike
    /// AccessUpdate, failure here ends in NoConnect or NoAccess because no working WAN address is
    /// known.
    /// </summary>
    internal class ConnectionStateAccessVerification : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {

            if (!connection.remoteConnectionAvailable()) {
                // cannot contact server, no wifi or cell data signal
                connection.notReachable();
                return;
            }

            // request server do a access verification
            connection.redirectUpdate(connection.lanURL, connection.lanSecureURL, connection.wanURL, connection.wanSecureURL, connection.connectionType,
                                      connection.urlChange, connection.noUrlChange, connection.redirectAuthenticationFail, 
                                      connection.connectFail, connection.setLanUrl, connection.setSecureLanUrl, connection.setWanUrl, connection.setSecureWanUrl, connection.setConnectionType);
        }

        public override void connectFail(DeviceConnection connection) {
            // in this state, it means the redirect failed.  fall back to a no connection
            changeState(connection, ConnectionStateNoConnect.sharedInstance);
        }

        public override void lanAuthenticationFail(DeviceConnection connection) {
            // Doing Nothing is correct for this method
        }
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // Doing Nothing is correct for this method
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // Doing Nothing is correct for this method
        }
        /// <summary>
        /// A refused redirect is taken to mean remote access is not available at all, which is a
        /// terminal state until a reachability or foreground event.
        /// </summary>
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // in this state, it means the the access verification failed.  remote access not supported (or rather access management.)
            changeState(connection, ConnectionStateNoAccess.sharedInstance);
        }

        public override void urlChange(DeviceConnection connection) {
            changeState(connection, ConnectionStateDetect.sharedInstance);
        }
        public override void noUrlChange(DeviceConnection connection) {
            // in this state, it means that we determined that there was no change in URL.
            // Punt to no connection
            changeState(connection, ConnectionStateNoConnect.sharedInstance);
        }

        /// <summary>
        /// No usable address exists until verification resolves, so callers get the pending marker.
        /// </summary>
        public override Uri url(DeviceConnection connection) {
            return UriConnectionExtensions.URLPending;
        }

        public override Uri urlSecure(DeviceConnection connection) {
            return UriConnectionExtensions.URLPending;
        }

        public override uint debugColor {
            get { return 0xffff0000; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateAccessVerification();
    }
} // namespace WDTransportMyCloud.ConnectionStates
