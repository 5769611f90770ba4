// Stand-in for a network storage device and its central server: the devices described by
// <dataFolder>/devices/*.device (lines "Key=Value": DeviceID, DeviceType, Name, User, AuthCode, Ip,
// UserSubDomain, ServerDomain). GET /orion/login?user=U&authcode=A signs in to the device of that
// device user (401 for an unknown user or a wrong auth code); GET /central/device_user?user=U&authcode=A
// answers that device's record, its LAN address and ports pointing back at this server.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace StandInServer
{
    public class Device : IService
    {
        private readonly string _devices;

        public Device(string folder)
        {
            _devices = Path.Combine(folder, "devices");
            Directory.CreateDirectory(_devices);
        }

        public bool Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path != "/orion/login" && path != "/central/device_user")
                return false;
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            Dictionary<string, string> device = Directory.GetFiles(_devices, "*.device").Select(Read)
                .FirstOrDefault(d => Value(d, "User") == query["user"] && Value(d, "AuthCode") == query["authcode"]);
            if (device == null)
                Server.Reply(context, 401, "{\"error\": \"invalid device user or auth code\"}", "application/json");
            else if (path == "/orion/login")
                Server.Reply(context, 200, "{\"device_id\": " + Server.Json(Value(device, "DeviceID")) + "}", "application/json");
            else
            {
                int port = context.Request.LocalEndPoint.Port;
                Server.Reply(context, 200, string.Format("{{\"name\": {0}, \"local_ip\": {1}, \"local_http_port\": {2}, \"local_https_port\": {2}, "
                    + "\"user_sub_domain\": {3}, \"server_domain\": {4}, \"http_port\": {2}, \"https_port\": {2}, \"connection\": 0}}",
                    Server.Json(Value(device, "Name")), Server.Json(Value(device, "Ip") ?? "127.0.0.1"), port,
                    Server.Json(Value(device, "UserSubDomain") ?? "user"), Server.Json(Value(device, "ServerDomain") ?? "localhost")), "application/json");
            }
            return true;
        }

        private static Dictionary<string, string> Read(string file)
        {
            return File.ReadAllLines(file).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        private static string Value(Dictionary<string, string> device, string key)
        {
            string value;
            return device.TryGetValue(key, out value) ? value : null;
        }
    }
}
