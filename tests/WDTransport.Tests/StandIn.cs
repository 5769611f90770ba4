using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using WDTransport.Factories;

namespace WDTransport.Tests
{
    /// <summary>
    /// The stand-in server, started once for the test run on a free port over a fresh data folder,
    /// with the plugins' URL settings pointed at it.
    /// </summary>
    public static class StandIn
    {
        private static readonly Lazy<StandInServer.Server> Instance = new Lazy<StandInServer.Server>(Start);

        public static string DataFolder { get; private set; }

        private static readonly Lazy<string> Win32 = new Lazy<string>(() =>
        {
            string root = Path.Combine(Path.GetTempPath(), "win32-standin", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("WIN32_STANDIN_ROOT", root);
            return root;
        });

        /// <summary>
        /// The folder of the shares that the Windows API stand-in and the device stand-in serve
        /// (WIN32_STANDIN_ROOT), made once for the run.
        /// </summary>
        public static string Win32Root
        {
            get { return Win32.Value; }
        }

        public static string Url
        {
            get { return Instance.Value.Url; }
        }

        /// <summary>
        /// A new, empty folder for a session's configuration.
        /// </summary>
        public static string NewConfigFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "WDTransportTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A credentials callback that opens the URL the session put into Tag, as a user would, and
        /// confirms.
        /// </summary>
        public static bool OpenTagUrl(ISession session, Action<string> setUser, Action<SecureString> setSecret)
        {
            using (var client = new WebClient())
                client.DownloadString(session.Tag.ToString());
            return true;
        }

        private static StandInServer.Server Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            DataFolder = Path.Combine(Path.GetTempPath(), "StandInServer", Guid.NewGuid().ToString("N"));
            var server = new StandInServer.Server(port, DataFolder);

            SetPluginSettings("WDTransportDropbox.dll.config", server.Url,
                "BaseURL", "api{0}/1/{1}", "RequestTokenURL", "api/1/oauth/request_token",
                "AuthorizeURL", "www/1/oauth/authorize", "AccessTokenURL", "api/1/oauth/access_token");
            SetPluginSettings("WDTransportDropbox.dll.config", "", "UploadRetryCount", "2", "UploadSleepTime", "1");
            return server;
        }

        private static void SetPluginSettings(string configFile, string url, params string[] keysAndPaths)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(WDTransport.Factories.BasePath.PluginsPath, configFile) };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            for (int i = 0; i < keysAndPaths.Length; i += 2)
                config.AppSettings.Settings[keysAndPaths[i]].Value = url + keysAndPaths[i + 1];
            config.Save();
        }
    }
}
