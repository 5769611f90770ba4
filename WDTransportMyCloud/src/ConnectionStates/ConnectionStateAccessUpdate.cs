//
//  ConnectionStateAccessUpdate.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    internal class ConnectionStateAccessUpdate : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {

            // Without a remote path the redirect request cannot reach the server, so report
            // unreachable instead of issuing it.
            if (!connection.remoteConnectionAvailable()) {
                // cannot contact server, no wifi or cell data signal
                connection.notReachable();
                return;
            }

            // request that the server update the access
            connection.redirectUpdate(connection.lanURL, connection.lanSecureURL, connection.wanURL, connection.wanSecureURL, connection.connectionType,
                                      connection.urlChange, connection.noUrlChange, connection.redirectAuthenticationFail, 
                                      connection.connectFail, connection.setLanUrl, connection.setSecureLanUrl, connection.setWanUrl, connection.setSecureWanUrl, connection.setConnectionType);
        }

        /// <summary>
        /// When the update cannot complete, the existing WAN address is still used, so fall back to
        /// Wan rather than NoConnect.
        /// </summary>
        public override void connectFail(DeviceConnection connection) {
            // in this state, it means the redirect failed.  fall back to a wan connection
            changeState(connection, ConnectionStateWan.sharedInstance);
        }

        public override void lanAuthenticationFail(DeviceConnection connection) {
            // doing nothing on lanAuthenticationFail
        }
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // doing nothing on wanAuthenticationSuccess
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // doing nothing on wanAuthenticationFail
        }
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // in this state, it means the the access update failed.  fall back to a wan connection
            changeState(connection, ConnectionStateWan.sharedInstance);
        }

        /// <summary>
        /// A changed address is unproven, so detection runs again against the new URLs.
        /// </summary>
        public override void urlChange(DeviceConnection connection) {
            changeState(connection, ConnectionStateDetect.sharedInstance);
        }
        public override void noUrlChange(DeviceConnection connection) {
            // in this state, it means that we determined that there was no change in URL.
            // Punt to a WAN connection
            changeState(connection, ConnectionStateWan.sharedInstance);
        }
        /// <summary>
        /// While the update is in flight, callers keep the current WAN address rather than a
        /// pending marker.
        /// </summary>
        public override Uri url(DeviceConnection connection) {
            return connection.wanURL;
        }
        public override Uri urlSecure(DeviceConnection connection) {
            return connection.wanSecureURL;
        }
        public override uint debugColor {
            get { return 0xffffff00; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateAccessUpdate();
    }
} // namespace WDTransportMyCloud.ConnectionStates
