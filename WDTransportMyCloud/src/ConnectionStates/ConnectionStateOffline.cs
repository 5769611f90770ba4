//
//  ConnectionStateOffline.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    /// <summary>
    /// Entered when reachability is lost. Only reachable or enterForeground leave this state.
    /// </summary>
    internal class ConnectionStateOffline : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {
            // Publish the offline marker so callers see the device as unavailable.
            connection.OnUrlOffline();
        }

        /// <summary>
        /// Results from work started before going offline can still arrive and are dropped.
        /// </summary>
        public override void connectFail(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }

        public override void lanAuthenticationFail(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }

        public override void urlChange(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }
        public override void noUrlChange(DeviceConnection connection) {
            // not register when in offline mode
            // nothing to do
        }

        /// <summary>
        /// Both address forms return the offline marker.
        /// </summary>
        public override Uri url(DeviceConnection connection) {
            return UriConnectionExtensions.URLOffline;
        }
        public override Uri urlSecure(DeviceConnection connection) {
            return UriConnectionExtensions.URLOffline;
        }

        public override uint debugColor {
            get { return 0xff808080; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateOffline();
    }
} // namespace WDTransportMyCloud.ConnectionStates
