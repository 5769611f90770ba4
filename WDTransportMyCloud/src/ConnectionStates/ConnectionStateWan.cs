//
//  ConnectionStateWan.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    /// <summary>
    /// Connected over the internet. WAN results are ignored, but a later LAN failure triggers an
    /// access update.
    /// </summary>
    internal class ConnectionStateWan : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {
            // Tells listeners to switch to the WAN addresses on entry.
            connection.OnUrlChanged(connection.wanURL, connection.wanSecureURL);
        }

        /// <summary>
        /// A connect failure here means the server is unreachable, so detection runs again.
        /// </summary>
        public override void connectFail(DeviceConnection connection) {
            // Because the url is the same, and we timed out during the login, this means that
            // we have lost contact to the server.
            changeState(connection, ConnectionStateDetect.sharedInstance);
        }

        /// <summary>
        /// A LAN login can still report while on WAN, for example a late result from detection. Its
        /// failure is treated as remote access having changed, so refresh it.
        /// </summary>
        public override void lanAuthenticationFail(DeviceConnection connection) {
            // The user disabled / shutdown the remote access connection.
            // So we are no longer accessible to the WAN.  This needs to trigger an
            // update.
            changeState(connection, ConnectionStateAccessUpdate.sharedInstance);
        }
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // already connected
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // Ignored
        }
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // Ignored
        }

        public override void urlChange(DeviceConnection connection) {
            // We have a WAN connection, don't care about URL change.
        }
        public override void noUrlChange(DeviceConnection connection) {
            // We have a WAN connection, don't care about not URL change.
        }

        public override Uri url(DeviceConnection connection) {
            return connection.wanURL;
        }
        public override Uri urlSecure(DeviceConnection connection) {
            return connection.wanSecureURL;
        }

        public override uint debugColor {
            get { return 0xff0000ff; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateWan();
    }
} // namespace WDTransportMyCloud.ConnectionStates
