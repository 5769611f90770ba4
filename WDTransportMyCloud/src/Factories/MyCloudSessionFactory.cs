/*
 * Exports, through MEF, a session factory for paths that start with "mycloud:" (any case). It
 * creates a MyCloudSession and, when a configuration folder is given, attaches stored settings.
 * The settings file is named from the session identifier. The first time, a .config file found
 * under that name is converted into a .settings file; after that, the .settings file is read
 * directly.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
namespace WDTransportMyCloud.Factories
{
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", "^(?i)(mycloud:){1}\\w+[\\\\|/]+.*$")]
    class MyCloudSessionFactory : ISessionFactory
    {
        private void LoadSettings(MyCloudSession session, string path)
        {
            // Example: the identifier mycloud:{a-b} becomes mycloud.a.b, so the files looked for
            // are mycloud.a.b.settings and mycloud.a.b.config under path.
            string filename = session.Identifier.Replace(':', '.').Replace('-', '.').Replace("{", string.Empty).Replace("}", string.Empty).Replace("\\", string.Empty).Replace("/", string.Empty).Replace("?", string.Empty);
            session.SettingsFile = System.IO.Path.Combine(path, filename + ".settings");
            string config = System.IO.Path.Combine(path, filename + ".config");
            // If neither file exists, SettingsFile is still set but Settings keeps whatever the
            // session already had.
            if (!File.Exists(session.SettingsFile) && File.Exists(config))
            {
                Configuration configurationFile = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(path, session);
                session.Settings = new MyCloudSettings(configurationFile);
                SessionConfigurationHelper.SaveSettings(session.SettingsFile, session.Settings);
            }
            else
            if (File.Exists(session.SettingsFile))
            {
                session.Settings = SessionConfigurationHelper.LoadSettings<MyCloudSettings>(session.SettingsFile);
            }
        }

        public ISession CreateSession(string path, string configPath)
        {
            var session = new MyCloudSession(path);
            if (!string.IsNullOrEmpty(configPath))
            {
                LoadSettings(session, configPath);
            }
            return session;
        }
    }
}
