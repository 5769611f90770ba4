//
//  ConnectionStatePendingAccessVerification.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    // the current WiFi does not have access to the same WAN access point.
    // The purpose of this connection state is to verify access.
    internal class ConnectionStatePendingAccessVerification : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        /// <summary>
        /// Nothing is started on entry; this state waits for whichever login result from detection
        /// has not arrived yet.
        /// </summary>
        public override void enter(DeviceConnection connection) {
        }

        public override void connectFail(DeviceConnection connection) {
            // While trying to determine what networking state we are
            // in, the failure mode doesn't matter.
        }

        /// <summary>
        /// With the LAN login failed, the server is asked to verify remote access.
        /// </summary>
        public override void lanAuthenticationFail(DeviceConnection connection) {
            // Enabling remote accessible by clicking on the "enable button" will trigger
            // an update request.
            changeState(connection, ConnectionStateAccessVerification.sharedInstance);
        }

        /// <summary>
        /// A WAN login success means the device is reachable remotely, so refresh its access record
        /// through AccessUpdate.
        /// </summary>
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // Yeah!  A short window.  We should go do a lookup
            // record and update the string.
            changeState(connection, ConnectionStateAccessUpdate.sharedInstance);
        }
        /// <summary>
        /// A WAN failure leads to the same verification as a LAN failure.
        /// </summary>
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // Enabling remote accessible by clicking on the "enable button" will trigger
            // an update request.
            changeState(connection, ConnectionStateAccessVerification.sharedInstance);
        }

        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // Nothing to do while awaiting WiFi signal change.
        }

        public override void urlChange(DeviceConnection connection) {
            // Don't care.
        }

        public override void noUrlChange(DeviceConnection connection) {
            // Don't care.
        }

        /// <summary>
        /// Still unresolved, so callers get the pending marker.
        /// </summary>
        public override Uri url(DeviceConnection connection) {
            return UriConnectionExtensions.URLPending;
        }

        public override Uri urlSecure(DeviceConnection connection) {
            return UriConnectionExtensions.URLPending;
        }

        public override uint debugColor {
            get { return 0xff800080; }
        }

        static ConnectionState _sharedInstance = new ConnectionStatePendingAccessVerification();
    }
} // namespace WDTransportMyCloud.ConnectionStates
