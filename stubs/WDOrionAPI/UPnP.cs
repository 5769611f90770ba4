// Stand-in for the device discovery library (WDUPnP): instead of SSDP on the network, it finds the
// devices that the stand-in server's data folder describes (<DEVICE_STANDIN_DATA>/devices/*.device,
// lines "Key=Value" with DeviceID, DeviceType and Ip).
using System;
using System.IO;
using System.Linq;

namespace WDUPnP
{
    public class Device
    {
        public string SerialNumber { get; set; }
        public string IP { get; set; }
    }

    public class UPnP
    {
        private bool _stopped;

        public delegate void DeviceAddedDelegate(Device device);

        public event DeviceAddedDelegate DeviceAdded;

        /// <summary>
        /// The device types looked for.
        /// </summary>
        public string[] DiscoverDeviceTypes { get; set; }

        /// <summary>
        /// Reports every described device of the types looked for, until Stop; returns when done.
        /// </summary>
        public void Refresh(bool clear, bool wait)
        {
            _stopped = false;
            string folder = Path.Combine(Environment.GetEnvironmentVariable("DEVICE_STANDIN_DATA") ?? "", "devices");
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.device"))
            {
                var values = File.ReadAllLines(file).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                string type;
                if (_stopped || !values.TryGetValue("DeviceType", out type) || DiscoverDeviceTypes == null || !DiscoverDeviceTypes.Contains(type))
                    continue;
                if (DeviceAdded != null)
                    DeviceAdded(new Device { SerialNumber = values["DeviceID"], IP = values.ContainsKey("Ip") ? values["Ip"] : "127.0.0.1" });
            }
        }

        public void Stop()
        {
            _stopped = true;
        }
    }
}
