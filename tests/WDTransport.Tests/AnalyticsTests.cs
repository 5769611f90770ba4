/*
 * Runs the example program's analytics command in a child process and checks the hits that StandIn
 * wrote to its hits file. The static constructor rewrites the program's config once, so every run
 * posts to StandIn.Url. Run starts the process and returns its trimmed output, and Hits reads back
 * the recorded requests. Each test uses a fresh tracking id, which keeps its hits apart from every
 * other run in the shared file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using DallaZo;
using Xunit;

namespace WDTransport.Tests
{
    /// <summary>
    /// The analytics client as the example's analytics command runs it, in a process of its own whose app
    /// config points GoogleAnalyticsURL at the stand-in. The client waits 5 s before each hit.
    /// </summary>
    public class AnalyticsTests
    {
        /// <summary>
        /// The executable has to sit in the test assembly's output folder, because its path is
        /// built from that folder.
        /// </summary>
        private static readonly string Example = Path.Combine(Path.GetDirectoryName(typeof(AnalyticsTests).Assembly.Location), "TransportExample.exe");

        static AnalyticsTests()
        {
            // Settings["GoogleAnalyticsURL"] must already be in the config file; a missing key
            // returns null and .Value throws.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Example + ".config" }, ConfigurationUserLevel.None);
            config.AppSettings.Settings["GoogleAnalyticsURL"].Value = StandIn.Url;
            config.Save();
        }

        /// <summary>
        /// Runs "analytics computer-1 &lt;tid&gt; BackEnd 2.1.0"; its output.
        /// </summary>
        private static string Run(string tid)
        {
            // Under Mono, Type.GetType("Mono.Runtime") is non-null, so the program is launched
            // through mono with its quoted path as the first argument.
            var start = new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : Example) { UseShellExecute = false, RedirectStandardOutput = true };
            start.Arguments = (start.FileName == "mono" ? "\"" + Example + "\" " : "") + "analytics computer-1 " + tid + " BackEnd 2.1.0";
            using (Process process = Process.Start(start))
            {
                // Reading stdout to the end before WaitForExit keeps a full redirected pipe from
                // blocking both processes.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// The hits the stand-in recorded for a tracking id, as parameter sets, in the order they came.
        /// </summary>
        private static List<Dictionary<string, string>> Hits(string tid)
        {
            string file = Path.Combine(StandIn.DataFolder, "analytics", "hits.txt");
            // Any line without a tid key makes h["tid"] throw KeyNotFoundException.
            return File.ReadAllLines(file).Select(line => HttpUtility.ParseQueryString(line))
                .Select(q => q.AllKeys.ToDictionary(k => k, k => q[k])).Where(h => h["tid"] == tid).ToList();
        }

        [Fact]
        public void QueuedJobsArriveInOrderWithTheirParametersWhenSent()
        {
            string tid = "UA-" + Guid.NewGuid().ToString("N");
            Assert.Equal("sent", Run(tid));

            var hits = Hits(tid);
            // The expected order is the order the jobs were queued, including the leading space in
            // " Firmware Version".
            Assert.Equal(new[] { "Computer System", "BackEnd Version", " Firmware Version", "Backup", "AddingANASDevice" }, hits.Select(h => h["ec"]));
            // cid is the hash of the computer name given on the command line, never the name
            // itself.
            Assert.All(hits, h => Assert.Equal(GoogleAnalytics.ComputeHash("computer-1"), h["cid"]));
            // Pins ComputeHash's output for a fixed input, so any change to the hashing shows up
            // here.
            Assert.Equal("2744ccd10c7533bd736ad890f9dd5cab2adb27b07d500b9493f29cdc420cb2e0", GoogleAnalytics.ComputeHash("me"));
            Assert.All(hits, h => Assert.Equal("BackEnd|2.1.0|1|1|event", string.Join("|", h["an"], h["av"], h["v"], h["aip"], h["t"])));
            Assert.Equal("Operating System|" + WDUtilities.ComputerMgr.OSVersion + " (64 bit)", hits[0]["ea"] + "|" + hits[0]["el"]);
            Assert.Equal("Windows|2.1.0", hits[1]["ea"] + "|" + hits[1]["el"]);
            Assert.Equal("NAS|1.0.0", hits[2]["ea"] + "|" + hits[2]["el"]);
            // The zero-byte transfer was never queued.
            Assert.Equal("Upload|Bytes|1048576", string.Join("|", hits[3]["ea"], hits[3]["el"], hits[3]["ev"]));
            Assert.Equal("DeviceType|NAS", hits[4]["ea"] + "|" + hits[4]["el"]);
        }

        [Fact]
        public void AFailedHitIsDroppedAndTheRestGoOnButASecondFailureStopsTheQueue()
        {
            string tid = "UA-" + Guid.NewGuid().ToString("N");
            // With next=1, only "Computer System", the first hit, is missing, yet the run still
            // reports "sent".
            new WebClient().DownloadString(StandIn.Url + "collect-errors?next=1");
            Assert.Equal("sent", Run(tid));
            Assert.Equal(new[] { "BackEnd Version", " Firmware Version", "Backup", "AddingANASDevice" }, Hits(tid).Select(h => h["ec"]));

            tid = "UA-" + Guid.NewGuid().ToString("N");
            // With next=2, the run reports "not all sent" and no hit for this id is recorded.
            new WebClient().DownloadString(StandIn.Url + "collect-errors?next=2");
            Assert.Equal("not all sent", Run(tid));
            Assert.Empty(Hits(tid));
        }
    }
}
