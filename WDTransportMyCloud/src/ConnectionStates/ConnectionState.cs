//
//  ConnectionState.cs
//  MyCloudAppCore
//

namespace WDTransportMyCloud.ConnectionStates {
    using System;
    using System.Diagnostics;

    using WDTransport;

    /// <summary>
    /// Base of a state machine that tracks how a device can be reached. Subclasses react to
    /// connection events, such as connect failures, LAN, WAN and redirect authentication results,
    /// and URL change checks, by calling changeState to hand the connection to another state. By
    /// default, returning to the foreground or regaining reachability restarts detection, losing
    /// reachability goes offline, and a LAN authentication success moves to the LAN state. url and
    /// urlSecure let the current state choose which address the connection exposes.
    /// </summary>
    internal abstract class ConnectionState {

        protected ConnectionState() {
        }

        public abstract void enter(DeviceConnection connection);
        public abstract void connectFail(DeviceConnection connection);
        public abstract void lanAuthenticationFail(DeviceConnection connection);
        public abstract void wanAuthenticationSuccess(DeviceConnection connection);
        public abstract void wanAuthenticationFail(DeviceConnection connection);
        public abstract void redirectAuthenticationFail(DeviceConnection connection);
        public abstract void urlChange(DeviceConnection connection);
        public abstract void noUrlChange(DeviceConnection connection);

        // Registered events in which we know the Device state might be different than what we see.
        public virtual void enterForeground(DeviceConnection connection) {
            changeState(connection, ConnectionStateDetect.sharedInstance);
        }
        public virtual void reachable(DeviceConnection connection) {
            changeState(connection, ConnectionStateDetect.sharedInstance);
        }
        public virtual void notReachable(DeviceConnection connection) {
            changeState(connection, ConnectionStateOffline.sharedInstance);
        }

        public abstract Uri url(DeviceConnection connection);
        public abstract Uri urlSecure(DeviceConnection connection);

        public virtual void lanAuthenticationSuccess(DeviceConnection connection) {
            changeState(connection, ConnectionStateLan.sharedInstance);
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed from builds without
        /// DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        protected void TraceState() {
            System.Console.WriteLine(this);
        }
        /// <summary>
        /// The connection holds the current state, and the states keep no per-connection fields.
        /// </summary>
        internal void changeState(DeviceConnection connection, ConnectionState state) {
            connection.changeState(state);
        }

        public abstract uint debugColor {
            get;
        }
    }
} // namespace WDTransportMyCloud.ConnectionStates
