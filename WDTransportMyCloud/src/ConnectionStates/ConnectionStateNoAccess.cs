//
//  ConnectionStateNoAccess.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;

    /// <summary>
    /// Remote access was refused. Only the base class reachability and foreground events leave this
    /// state.
    /// </summary>
    internal class ConnectionStateNoAccess : ConnectionState {
        public static ConnectionState sharedInstance {
            get { return _sharedInstance; }
        }

        public override void enter(DeviceConnection connection) {
            // Publish the no-access marker so callers stop issuing requests.
            connection.OnUrlNoAccess();
        }

        /// <summary>
        /// Every result is dropped because nothing in progress could grant access.
        /// </summary>
        public override void connectFail(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }

        public override void lanAuthenticationFail(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }
        public override void wanAuthenticationSuccess(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }
        public override void wanAuthenticationFail(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }
        public override void redirectAuthenticationFail(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }

        public override void urlChange(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }
        public override void noUrlChange(DeviceConnection connection) {
            // can safely ignore.  If we don't have access, we don't have access.
        }

        public override Uri url(DeviceConnection connection) {
            return UriConnectionExtensions.URLNoAccess;
        }
        public override Uri urlSecure(DeviceConnection connection) {
            return UriConnectionExtensions.URLNoAccess;
        }

        public override uint debugColor {
            get { return 0xff000000; }
        }

        static ConnectionState _sharedInstance = new ConnectionStateNoAccess();
    }
} // namespace WDTransportMyCloud.ConnectionStates
