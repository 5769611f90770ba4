using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Xml.Serialization;
using WDTransport;

namespace WDTransportMyCloud.Factories
{
    /// <summary>
    /// What a MyCloud session keeps between runs, saved as XML in its .settings file; secrets are
    /// stored encrypted (SecureStringExtension).
    /// </summary>
    public class MyCloudSettings
    {
        public MyCloudSettings()
        {
            Credentials = new List<Credential>();
        }

        /// <summary>
        /// The settings of a legacy .config file, whose appSettings keys are the property names
        /// (and DeviceUser / DeviceUserAuthCode, encrypted, for the device user's credentials).
        /// </summary>
        public MyCloudSettings(Configuration configuration)
            : this()
        {
            KeyValueConfigurationCollection settings = configuration.AppSettings.Settings;
            Func<string, string> value = key => settings[key] == null ? null : settings[key].Value;
            DeviceTypeUrn = value("DeviceTypeUrn");
            LanUrlText = value("LanUrl");
            SecureLanUrlText = value("SecureLanUrl");
            WanUrlText = value("WanUrl");
            SecureWanUrlText = value("SecureWanUrl");
            UrlText = value("Url");
            ServerUrl = value("ServerUrl");
            FriendlyName = value("FriendlyName");
            if (value("DeviceUser") != null && value("DeviceUserAuthCode") != null)
                Credentials.Add(new Credential { Id = "DeviceUser", User = value("DeviceUser"), Secret = value("DeviceUserAuthCode") });
        }

        public string DeviceTypeUrn { get; set; }
        public string ServerUrl { get; set; }
        public string FriendlyName { get; set; }

        [XmlIgnore] public Uri LanUrl { get { return ToUri(LanUrlText); } set { LanUrlText = ToText(value); } }
        [XmlIgnore] public Uri SecureLanUrl { get { return ToUri(SecureLanUrlText); } set { SecureLanUrlText = ToText(value); } }
        [XmlIgnore] public Uri WanUrl { get { return ToUri(WanUrlText); } set { WanUrlText = ToText(value); } }
        [XmlIgnore] public Uri SecureWanUrl { get { return ToUri(SecureWanUrlText); } set { SecureWanUrlText = ToText(value); } }
        [XmlIgnore] public Uri Url { get { return ToUri(UrlText); } set { UrlText = ToText(value); } }

        [XmlElement("LanUrl")] public string LanUrlText { get; set; }
        [XmlElement("SecureLanUrl")] public string SecureLanUrlText { get; set; }
        [XmlElement("WanUrl")] public string WanUrlText { get; set; }
        [XmlElement("SecureWanUrl")] public string SecureWanUrlText { get; set; }
        [XmlElement("Url")] public string UrlText { get; set; }

        public List<Credential> Credentials { get; set; }

        /// <summary>
        /// The user and secret kept under id, or null.
        /// </summary>
        public Tuple<string, SecureString> GetCredentials(string id)
        {
            Credential credential = Credentials.FirstOrDefault(c => c.Id == id);
            return credential == null ? null : Tuple.Create(credential.User, credential.Secret.ConvertToEncryptedSecureString());
        }

        public Tuple<string, string> GetCredentialsUnsecure(string id)
        {
            Tuple<string, SecureString> credentials = GetCredentials(id);
            return credentials == null ? null : Tuple.Create(credentials.Item1, credentials.Item2.ConvertToUnsecureString());
        }

        public void SetCredentials(string id, Tuple<string, string> credentials)
        {
            Credentials.RemoveAll(c => c.Id == id);
            Credentials.Add(new Credential { Id = id, User = credentials.Item1, Secret = credentials.Item2.ConvertToSecureString().ConvertToEncryptedString() });
        }

        private static Uri ToUri(string text)
        {
            return string.IsNullOrEmpty(text) ? null : new Uri(text);
        }

        private static string ToText(Uri uri)
        {
            return uri == null ? null : uri.ToString();
        }

        public class Credential
        {
            [XmlAttribute] public string Id { get; set; }
            [XmlAttribute] public string User { get; set; }
            /// <summary>
            /// Encrypted (DPAPI).
            /// </summary>
            [XmlAttribute] public string Secret { get; set; }
        }
    }
}
