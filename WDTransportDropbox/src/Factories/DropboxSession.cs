/*
 * Implements a Dropbox session on top of the OAuth 1 base: the factory at the end builds a
 * session, sets BasePath from the transport path and attaches a per-session configuration that
 * supplies the stored token pair. Authorize reloads that configuration, checks the tokens with an
 * account-info call, and if they fail runs the request-token, user-authorization and access-token
 * exchange in GetAccessToken, then saves the new tokens encrypted. A successful credential check
 * stores the display name and quota as StorageInfo and rebuilds RootFolder under the display name.
 */
using System;
using System.IO;
using System.ComponentModel.Composition;
using System.Net;
using System.Threading.Tasks;
using System.Security;
using System.Configuration;

using WDTransport;
using WDTransport.Factories;
using WDTransport.Helpers;
using WDTransport.OAuth1;
using WDTransport.Functions;

using WDTransportDropbox.Factories;
using WDTransportDropbox.Functions;

namespace WDTransportDropbox.Factories
{
    /// <summary>
    /// General settings for consumerkey, consumersecret, token, tokensecret, tokenstatus.
    /// </summary>
    public class DropboxSession : OAuthV1, ISessionAuthentication, ISession, IDisposable
    {
        #region Constructor
        /// <summary>
        /// The constructor loads the application key and secret and sets up the path helper.
        /// </summary>
        public DropboxSession() : base()
        {
            // Snapshots are not offered; Snapshot below always throws. A missing ApplicationKey or
            // ApplicationSecret setting in DropboxAPI.ConfigFile makes the .Value access throw
            // here.
            UseSnapshot = false;
            this.ApplicationKey = DropboxAPI.ConfigFile.AppSettings.Settings["ApplicationKey"].Value.ConvertToSecureString();
            this.ApplicationSecret = DropboxAPI.ConfigFile.AppSettings.Settings["ApplicationSecret"].Value.ConvertToSecureString();
            _pathHelper = new DropboxPath();
        }
        #endregion

        #region Private Fields

        protected IFolder RootFolder;
        protected DropboxPath _pathHelper;
        protected string _basePath;
        protected ILog _log;
        protected Configuration _config;
        #endregion

        public bool UseSnapshot { get; set; }
        public object Tag { get; set; }

        public ulong FileSizeLimit { get; set; }
        public ulong DataRateLimit { get; set; }
        public string DataPath { get; set; }

        /// <summary>
        /// Only drops the root folder reference; nothing else is released.
        /// </summary>
        public void Dispose()
        {
            RootFolder = null;
        }

        public IPath PathHelper
        {
            get
            {
                return _pathHelper;
            }
        }

        public string FriendlyName
        {
            get
            {
                // The display name is only there after SaveAccountInfo has stored it, so before
                // the first successful credential check this returns null.
                if (_config != null)
                {
                    KeyValueConfigurationElement val;
                    val = _config.AppSettings.Settings["DisplayName"];
                    if (val == null)
                    {
                        return null;
                    }
                    return val.Value;
                }
                return null;
            }

        }

        public string Identifier { get; set; }

        public string BasePath
        {
            get { return _basePath; }
            set
            {
                // Example: "dropbox:abc\dropbox\Photos" splits into
                // ["dropbox","abc","dropbox","Photos"], giving Identifier "dropbox:abc\" and
                // _basePath "dropbox:abc\dropbox\"; for "dropbox:abc\Photos" the third part is not
                // "dropbox", so _basePath is "dropbox:abc\".
                string[] comp = value.Split(new Char[] { ':', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (comp.Length < 2)
                {
                    //can't handle :\ - so throw exception
                    throw new DirectoryNotFoundException();
                }
                //[protocol]:[storageID][app base path]:[filepath]
                if (String.Compare(comp[0], "dropbox", true) != 0)
                {
                    throw new DirectoryNotFoundException();
                }

                Identifier = comp[0] + ":" + comp[1] + "\\";
                if (comp.Length > 2 && String.Compare(comp[2], "dropbox", true) == 0)
                {
                    // we are going into specific appregistered folder
                    _basePath = comp[0] + ":" + comp[1] + "\\" + comp[2] + "\\";
                }
                else
                {
                    // start right of appregistered folder
                    _basePath = comp[0] + ":" + comp[1] + "\\";
                }

                // On Windows this makes the absolute root "/dropbox/" and the abstract root
                // "dropbox\", and RootFolder is built from the full value, not from _basePath.
                PathHelper.AbsoluteRootPath = string.Format("{0}{1}{0}", Path.AltDirectorySeparatorChar, "dropbox");
                PathHelper.AbstractRootPath = comp[0] + Path.DirectorySeparatorChar;
                RootFolder = new DropboxFolder(value, this);
            }
        }

        public IBlacklist Blacklist
        {
            get
            {
                return DropboxBlacklist.Blacklist;
            }
        }

        public ILog Log
        {
            get
            {
                if (_log == null)
                {
                    _log = new BaseLog();
                }
                return _log;
            }
            internal set
            {
                _log = value;
            }
        }

        public IJournal CreateJournal()
        {
            return new DropboxJournal(this);
        }

        /// <summary>
        /// Always throws, whatever enlistWriters is, matching UseSnapshot being false.
        /// </summary>
        public IFolder Snapshot(bool enlistWriters = false)
        {
            throw new NotSupportedException();
        }

        public IFolder Folder
        {
            get { return RootFolder; }
        }

        public Version VersionInfo
        {
            // Returns a new default Version on each read.
            get { return new Version(); }
        }

        public IStorageInfo StorageInfo { get; internal set;}


        /// <summary>
        /// The result is discarded; the call matters for its side effects of refreshing StorageInfo
        /// and RootFolder, and a WebException other than 401 still propagates.
        /// </summary>
        public void Login()
        {
            GetHasValidCredentials();
        }

        public void Logout()
        {
        }

        public System.Configuration.Configuration SessionConfiguration
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;

                // Tokens are cleared first, so a null configuration or one without Token or
                // TokenSecret entries leaves them null; stored values are turned back into secure
                // strings with ConvertToEncryptedSecureString, the counterpart of
                // ConvertToEncryptedString used when Authorize saves them.
                Token = null;
                TokenSecret = null;
                if (_config != null)
                {
                    KeyValueConfigurationElement elem;
                    elem = _config.AppSettings.Settings["Token"];
                    if (elem != null)
                    {
                        Token = elem.Value.ConvertToEncryptedSecureString();
                    }
                    elem = _config.AppSettings.Settings["TokenSecret"];
                    if (elem != null)
                    {
                        TokenSecret = elem.Value.ConvertToEncryptedSecureString();
                    }
                }
            }
        }

        public bool HasValidCredentials
        {
            get
            {
                return GetHasValidCredentials();
            }
        }

        protected bool GetHasValidCredentials()
        {
            return GetHasValidCredentials(false);
        }

        protected bool GetHasValidCredentials(bool forceGet)
        {
            // Without forceGet a null or empty token returns false with no network call; with
            // forceGet the account-info call is made regardless.
            if (!forceGet)
            {
                if (this.Token == null || this.Token.Length == 0)
                {
                    return false;
                }
            }

            AccountInfo info;
            try
            {
                info = DropboxAPI.AccountInfo(this);
                // SaveAccountInfo uses SessionConfiguration, so this path needs a configuration to
                // be set.
                SaveAccountInfo(info);
            }
            catch (WebException e)
            {
                // Only an HTTP 401 counts as invalid credentials; a WebException without a
                // response (such as a connection failure) or with any other status is rethrown to
                // the caller.
                HttpWebResponse response = (HttpWebResponse)e.Response;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return false;
                }

                throw;
            }

            // Example: if TransportPath is "dropbox:abc\dropbox\Docs\" and the display name is
            // "Ann", comp is ["dropbox","abc","dropbox","Docs"] and the rebuilt path is
            // "dropbox:Ann\dropbox\Docs\"; a null display name gives "dropbox:\dropbox\Docs\".
            string[] comp = RootFolder.TransportPath.Split(new Char[] { ':', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Rebuild the base path as dropbox is using alternate language on display from what it is using for storage allocation info
            _basePath = comp[0] + ":" + this.FriendlyName + "\\";

            System.Text.StringBuilder path = new System.Text.StringBuilder(_basePath);
            for (int i = 2; i < comp.Length; i++)
            {
                path.AppendFormat(@"{0}\", comp[i]);
            }

            RootFolder = new DropboxFolder(path.ToString(), this);

            return true;
        }

        public Task<bool> HasValidCredentialsTask()
        {
            // Runs the same non-forced check on a thread-pool task; a rethrown WebException
            // surfaces through the task.
            return Task<bool>.Factory.StartNew(() => { return GetHasValidCredentials(); });
        }

        protected void SaveAccountInfo(AccountInfo info)
        {
            // The display name is written and the file saved only when no DisplayName entry exists
            // yet; an existing value is kept as it is.
            KeyValueConfigurationElement elem = this.SessionConfiguration.AppSettings.Settings["DisplayName"];
            if (elem == null)
            {
                if (this.SessionConfiguration.AppSettings.Settings["DisplayName"] == null)
                {
                    this.SessionConfiguration.AppSettings.Settings.Add("DisplayName", info.DisplayName);
                }
                else
                {
                    this.SessionConfiguration.AppSettings.Settings["DisplayName"].Value = info.DisplayName;
                }

                this.SessionConfiguration.Save();
            }

            DropboxStorageInfo s = new DropboxStorageInfo();
            s.TotalCapacity = Convert.ToUInt64(info.QuotaInfo.Quota);
            // Example: quota 2000 and normal use 500 give 1500 free; normal use 2500 would give
            // -500, which Math.Max clamps to 0 so the ulong cast cannot wrap.
            s.FreeCapacity = (ulong)Math.Max(0, (Int64)s.TotalCapacity - Convert.ToInt64(info.QuotaInfo.Normal));
            s.FolderName = this.FriendlyName;
            this.StorageInfo = s;
        }

        private void RefreshConfig()
        {
            var configMap = new ExeConfigurationFileMap();
            // Reopens the same file from disk and assigns it through the property setter, which
            // reloads Token and TokenSecret from it; this throws if no configuration was set.
            configMap.ExeConfigFilename = this.SessionConfiguration.FilePath;
            this.SessionConfiguration = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
        }

        public override bool? GetAccessToken(Uri requestUrl, Uri loginUrl, Uri accessUrl, RequestCredentials<ISession, Action<String>, Action<SecureString>> requestCredentials)
        {
            bool? rVal = null;
            //Step 1: 
            Token = String.Empty.ConvertToSecureString();
            TokenSecret = String.Empty.ConvertToSecureString();

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetSignedUrl(requestUrl, "GET")));
            webRequest.Method = "GET";

            using (System.Net.WebResponse response = webRequest.GetResponse())
            {
                string responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                // The reply is read as two "name=value" pairs, secret first and token second:
                // "oauth_token_secret=abc&oauth_token=xyz" gives tempTokenSecret "abc" and
                // tempToken "xyz"; a reply in another order or with fewer pairs breaks this.
                string[] tokenstatus = responseString.Split(new Char[] { '&' });
                string tempToken = tokenstatus[1].Substring(tokenstatus[1].IndexOf('=') + 1);
                string tempTokenSecret = tokenstatus[0].Substring(tokenstatus[0].IndexOf('=') + 1);
                string redirect = string.Format("{0}?oauth_token={1}", loginUrl, tempToken);
                //Step 2.
                this.Tag = new Uri(redirect);
                rVal = requestCredentials(this, null, null);
                if (rVal != null && rVal.Value)
                {
                    //update tokens
                    Token = tempToken.ConvertToSecureString();
                    TokenSecret = tempTokenSecret.ConvertToSecureString();
                }
            }
            if (rVal != null && rVal.Value)
            {
                rVal = false; //this is what we will return if we fail something below and throw
                webRequest = (HttpWebRequest)WebRequest.Create(new Uri(GetSignedUrl(accessUrl, "GET")));
                webRequest.Method = "GET";

                using (var response = webRequest.GetResponse())
                {
                    // Tokens are emptied before parsing, so if the reply cannot be parsed the
                    // exception leaves the session with empty tokens, not the temporary pair.
                    Token = String.Empty.ConvertToSecureString();
                    TokenSecret = String.Empty.ConvertToSecureString();
                    string responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    string[] tokenstatus = responseString.Split(new Char[] { '&' });
                    string tempToken = tokenstatus[1].Substring(tokenstatus[1].IndexOf('=') + 1);
                    string tempTokenSecret = tokenstatus[0].Substring(tokenstatus[0].IndexOf('=') + 1);

                    Token = tempToken.ConvertToSecureString();
                    TokenSecret = tempTokenSecret.ConvertToSecureString();
                    rVal = true;
                }
            }

            return rVal;
        }

        /// <summary>
        /// Any exception from the check, not only a 401, is swallowed and treated as invalid
        /// credentials, which sends Authorize into the full token exchange.
        /// </summary>
        private bool TryGetHasValidCredentials()
        {
            try
            {
                return HasValidCredentials;
            }
            catch
            {
            }

            return false;
        }

        public void Authorize(RequestCredentials<ISession, Action<String>, Action<SecureString>> requestCredentials)
        {
            // Reloads the configuration so tokens saved by another session or process are seen
            // before deciding to re-authorize.
            RefreshConfig();

            if (!TryGetHasValidCredentials())
            {
                // Each endpoint comes from the DropboxAPI settings, falling back to the given URL
                // when the setting is absent.
                bool? rVal = GetAccessToken(new Uri(DropboxAPI.GetSetting("RequestTokenURL", "https://api.dropbox.com/1/oauth/request_token"))
                    , new Uri(DropboxAPI.GetSetting("AuthorizeURL", "https://www.dropbox.com/1/oauth/authorize"))
                    , new Uri(DropboxAPI.GetSetting("AccessTokenURL", "https://api.dropbox.com/1/oauth/access_token"))
                    , requestCredentials);

                // A null or false result from the callback means the user did not authorize, which
                // ends in UnauthorizedAccessException.
                if (rVal != null && rVal.Value)
                {
                    // The configuration object serves as the lock so that saves through this
                    // session object do not interleave.
                    lock (SessionConfiguration)
                    {
                        if (SessionConfiguration.AppSettings.Settings["Token"] == null)
                        {
                            SessionConfiguration.AppSettings.Settings.Add("Token", this.Token.ConvertToEncryptedString());
                        }
                        else
                        {
                            SessionConfiguration.AppSettings.Settings["Token"].Value = this.Token.ConvertToEncryptedString();
                        }
                        if (SessionConfiguration.AppSettings.Settings["TokenSecret"] == null)
                        {
                            SessionConfiguration.AppSettings.Settings.Add("TokenSecret", this.TokenSecret.ConvertToEncryptedString());
                        }
                        else
                        {
                            SessionConfiguration.AppSettings.Settings["TokenSecret"].Value = this.TokenSecret.ConvertToEncryptedString();
                        }
                        SessionConfiguration.Save();
                    }
                }
                else
                {
                    throw new UnauthorizedAccessException();
                }

                // This will exception if we are unauthorized at this point
                if (!GetHasValidCredentials(true))
                {
                    throw new UnauthorizedAccessException();
                }
            }
        }

    }

    /// <summary>
    /// The transport pattern matches any path starting with "dropbox:" in any letter case that also
    /// contains a backslash.
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"(?i)(^dropbox:.*\\.*)$")]
    [ExportMetadata("IsCloudDevice", "true")]
    public class DropboxSessionFactory : ISessionFactory
    {
        #region ISessionFactory Members

        /// <summary>
        /// BasePath is set before anything else and throws DirectoryNotFoundException for a path
        /// that is not a "dropbox:" path with at least two parts.
        /// </summary>
        public ISession CreateSession(string path, string configPath)
        {
            DropboxSession sess = new DropboxSession();
            sess.BasePath = path;
            // Without a configuration path the session keeps the Identifier from BasePath and has
            // no configuration, so Authorize and credential checks that save account info cannot
            // be used; with one, Identifier is overwritten with "Dropbox" before the configuration
            // is created or opened.
            if (!String.IsNullOrEmpty(configPath)) //Takes care of not needing to use config if you want.
            {
                sess.Identifier = "Dropbox";
                sess.SessionConfiguration = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(configPath, sess);
            }
            return sess;
        }

        #endregion
    }
}
