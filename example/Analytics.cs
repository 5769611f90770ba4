using System;
using System.Diagnostics;
using System.Threading;
using DallaZo;

namespace TransportExample
{
    /// <summary>
    /// TransportExample analytics &lt;name&gt; &lt;tid&gt; &lt;an&gt; &lt;av&gt;: reports this computer's
    /// system, the application's and a device's versions, a data transfer and the chosen device type to
    /// the collect endpoint of the app config's GoogleAnalyticsURL.
    /// </summary>
    public class Analytics : GoogleAnalytics
    {
        public Analytics(string name, string tid, string an, string av)
            : base(name, tid, an, av)
        {
        }

        /// <summary>
        /// True when no hit is queued or being sent.
        /// </summary>
        public bool Idle
        {
            get
            {
                if (!Monitor.TryEnter(_root))
                    return false;
                try
                {
                    return _infoQueue.Count == 0;
                }
                finally
                {
                    Monitor.Exit(_root);
                }
            }
        }

        /// <summary>
        /// Waits until every hit is sent or dropped, or until timeout; whether it got there.
        /// </summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (!Idle && watch.Elapsed < timeout)
                Thread.Sleep(100);
            return Idle;
        }

        public static int Run(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: TransportExample analytics <name> <tid> <an> <av>");
                return 2;
            }
            var analytics = new Analytics(args[1], args[2], args[3], args[4]);
            analytics.OperatingSystem();
            analytics.AppVersion(args[3], args[4]);
            analytics.FirmwareVersion("NAS", "1.0.0");
            analytics.DataTransfer("Backup", "Upload", "Bytes", 0);
            analytics.DataTransfer("Backup", "Upload", "Bytes", 1048576);
            // The device type is sent at once, with the hits queued before it.
            analytics.SelectedDeviceType("NAS");
            bool sent = analytics.WaitIdle(TimeSpan.FromSeconds(35));
            analytics.Dispose();
            Console.WriteLine(sent ? "sent" : "not all sent");
            return sent ? 0 : 1;
        }
    }
}
