//
//  ConnectionStateLan.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    /// <summary>
    /// Connected over the local network. Every result but connectFail is ignored, since a LAN link
    /// wins over WAN.
    /// </summary>
    internal class ConnectionStateLan : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {
            // Tells listeners to switch to the LAN addresses on entry.
            connection.OnUrlChanged(connection.lanURL, connection.lanSecureURL );
        }

        /// <summary>
        /// A connect failure here means the LAN path is gone, so detection runs again.
        /// </summary>
        public override void connectFail(DeviceConnection connection) {
            // We've lost our connection completely.  Need to start over.
            changeState(connection, ConnectionStateDetect.sharedInstance);
        }

        public override void lanAuthenticationSuccess(DeviceConnection connection) {
            // already connected
        }
        public override void lanAuthenticationFail(DeviceConnection connection) {
            // Ignored.
        }

        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // can ignore.  LAN connection is good enough.
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // Ignored.  LAN connection is good enough.
        }

        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // Ignored.  LAN connection is good enough.
        }

        public override void urlChange(DeviceConnection connection) {
            // Ignored.
        }
        public override void noUrlChange(DeviceConnection connection) {
            // Ignored.
        }

        public override Uri url(DeviceConnection connection) {
            return connection.lanURL;
        }
        public override Uri urlSecure(DeviceConnection connection) {
            return connection.lanSecureURL;
        }

        public override uint debugColor {
            get { return 0xff008000; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateLan();
    }
} // namespace WDTransportMyCloud.ConnectionStates
