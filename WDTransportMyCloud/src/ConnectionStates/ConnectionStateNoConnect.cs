//
//  ConnectionStateNoConnect.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    /// <summary>
    /// Verification found no route. Results are ignored; asking for an address retries detection.
    /// </summary>
    internal class ConnectionStateNoConnect : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {
            connection.OnUrlNoConnect();
        }

        public override void connectFail(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }

        public override void lanAuthenticationFail(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }

        public override void urlChange(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }
        public override void noUrlChange(DeviceConnection connection) {
            // no need to handle, pending WiFi signal change
        }

        /// <summary>
        /// Reading the address triggers a fresh detection as a side effect, but this call still
        /// returns the no-connect marker. The next read gets the pending marker while detection
        /// runs.
        /// </summary>
        public override Uri url(DeviceConnection connection) {
            changeState(connection, ConnectionStateDetect.sharedInstance);
            return UriConnectionExtensions.URLNoConnect;
        }
        /// <summary>
        /// Same retry and marker as url.
        /// </summary>
        public override Uri urlSecure(DeviceConnection connection) {
            changeState(connection, ConnectionStateDetect.sharedInstance);
            return UriConnectionExtensions.URLNoConnect;
        }

        public override uint debugColor {
            get { return 0xffa52a2a; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateNoConnect();
    }
} // namespace WDTransportMyCloud.ConnectionStates
