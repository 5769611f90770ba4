// Stand-in for the device's client library (WDOrionAPI): signs in to a device and asks the central
// server for a device's record, over HTTP at stubs/StandInServer's device part (/orion/login,
// /central/device_user). A device URL's scheme is not used: the stand-in speaks plain HTTP on the
// URL's host and port.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using WDOrionAPI.Serializable;

namespace WDOrionAPI
{
    /// <summary>
    /// A connection to one device.
    /// </summary>
    public class Orion : IDisposable
    {
        private readonly Uri _url;
        private readonly string _user;
        private readonly string _authCode;
        private readonly int _timeout;

        private Orion(Uri url, string user, string authCode, int timeout)
        {
            _url = url;
            _user = user;
            _authCode = authCode;
            _timeout = timeout;
        }

        public static bool IsLogging { get; set; }

        public static void LogString(string message, string location, bool forceLogging)
        {
            if (IsLogging || forceLogging)
                Console.Error.WriteLine("{0} {1}", location, message);
        }

        public static void LogError(string message, string location, bool forceLogging)
        {
            LogString("error: " + message, location, forceLogging);
        }

        public Action<string, string, bool> ActionLogString { get; set; }
        public Action<string, string, bool> ActionLogError { get; set; }
        public Action<Stream, string, bool> ActionLogStream { get; set; }

        /// <summary>
        /// A connection to the device of the given type at url, for the device user and auth code.
        /// </summary>
        public static Orion CreateInstanceById(string deviceTypeUrn, Uri url, string user, string authCode, int timeoutMilliseconds)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            return new Orion(url, user, authCode, timeoutMilliseconds);
        }

        /// <summary>
        /// Signs in; a wrong user or auth code ends in the device's 401 as a WebException.
        /// </summary>
        public void Login()
        {
            Get(_url, "orion/login", _user, _authCode, _timeout).Close();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Sends a GET to call on the host and port of url, with the device user and auth code.
        /// </summary>
        internal static WebResponse Get(Uri url, string call, string user, string authCode, int timeout)
        {
            var request = WebRequest.Create(string.Format("http://{0}:{1}/{2}?user={3}&authcode={4}", url.Host, url.Port, call,
                Uri.EscapeDataString(user ?? ""), Uri.EscapeDataString(authCode ?? "")));
            request.Timeout = timeout;
            return request.GetResponse();
        }
    }

    /// <summary>
    /// The central server that knows where each device is.
    /// </summary>
    public class OrionCentralServer : IDisposable
    {
        private readonly Uri _url;

        public OrionCentralServer(string url)
        {
            _url = new Uri(url);
        }

        public Action<string, string, bool> ActionLogString { get; set; }
        public Action<string, string, bool> ActionLogError { get; set; }
        public Action<Stream, string, bool> ActionLogStream { get; set; }

        /// <summary>
        /// The record of the device that the device user and auth code belong to.
        /// </summary>
        public DeviceUser DeviceUser(string user, string authCode)
        {
            using (WebResponse response = Orion.Get(_url, "central/device_user", user, authCode, 30000))
            using (Stream stream = response.GetResponseStream())
                return new DeviceUser { Device = (Device)new DataContractJsonSerializer(typeof(Device)).ReadObject(stream) };
        }

        public void Dispose()
        {
        }
    }
}

namespace WDOrionAPI.Serializable
{
    using System.Runtime.Serialization;

    public class DeviceUser
    {
        public Device Device { get; set; }
    }

    [DataContract]
    public class Device
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "local_ip")] public string LocalIp { get; set; }
        [DataMember(Name = "local_http_port")] public int LocalHttpPort { get; set; }
        [DataMember(Name = "local_https_port")] public int LocalHttpsPort { get; set; }
        [DataMember(Name = "user_sub_domain")] public string UserSubDomain { get; set; }
        [DataMember(Name = "server_domain")] public string ServerDomain { get; set; }
        [DataMember(Name = "http_port")] public int HttpPort { get; set; }
        [DataMember(Name = "https_port")] public int HttpsPort { get; set; }
        [DataMember(Name = "connection")] public uint Connection { get; set; }
    }
}
