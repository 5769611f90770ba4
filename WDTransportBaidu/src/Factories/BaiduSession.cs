/*
 * Connects to Baidu-backed storage: it parses a "baidu:" base path, loads saved tokens from a
 * session configuration file and builds the ElsaVio API session that folders, items, journals and
 * streams use. Reading FriendlyName or BaiduApiSession while it is null runs RefreshConfig, which
 * reopens the configuration, rebuilds the API session from any stored token and fetches the user
 * name. Authorize checks the credentials and, if they are not valid, runs the interactive sign-in
 * through GetAccessToken, then writes the new tokens to the configuration. Token refreshes raised
 * by the API session are written to the same file, and every configuration edit and save is made
 * under the static ConfigLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using WDTransport.Factories;
using WDTransport.Functions;
using ElsaVio;
using Data = ElsaVio.DataContracts;
using System.Security;
using System.Configuration;
using WDTransportBaidu.Functions;
using System.IO;
using System.Threading.Tasks;

namespace WDTransportBaidu.Factories
{
    public class BaiduSession : ISessionAuthentication
    {
        private IFolder rootFolder;
        private IStorageInfo storageInfo;
        private string friendlyName;
        /// <summary>
        /// Null until RefreshConfig finds a stored token or GetAccessToken completes a sign-in;
        /// Logout sets it back to null.
        /// </summary>
        private ElsaVio.Session baiduApiSession;

        /// <summary>
        /// Expects "baidu" as the first path token, compared without case, and a second token for
        /// BasePath; a wrong first token throws DirectoryNotFoundException.
        /// </summary>
        public BaiduSession(string basePath, string configPath)
        {
            UseSnapshot = false;
            Identifier = "Baidu";
            PathHelper = new BaiduPath();
            Log = new BaseLog();

            // Splits on both ':' and '\' and drops empty parts, so "baidu:\name\docs" gives the
            // tokens "baidu", "name" and "docs".
            string[] tokens = basePath.Split(new char[] { ':', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 1)
            {
                throw new DirectoryNotFoundException();
            }
            if (String.Compare(tokens[0], "baidu", true) != 0)
            {
                throw new DirectoryNotFoundException();
            }

            // With the tokens above, BasePath becomes "baidu:name\"; any tokens after the second
            // are not part of it.
            BasePath = tokens[0] + ':' + tokens[1] + '\\';

            StringBuilder sb = new StringBuilder(@"\");
            for (int i = 2; i < tokens.Length; i++)
            {
                sb.AppendFormat(@"{0}\", tokens[i]);
            }

            PathHelper.AbsoluteRootPath = @"\";
            // The abstract root is the scheme token plus the platform separator, for example
            // "baidu\" on Windows.
            PathHelper.AbstractRootPath = tokens[0] + Path.DirectorySeparatorChar;

            ConfigPath = configPath;
        }

        public string Identifier { get; set; }

        /// <summary>
        /// Built on first read; GetHasValidCredentials later replaces it with a new BaiduFolder
        /// after recomputing BasePath.
        /// </summary>
        protected IFolder RootFolder
        {
            get
            {
                if (rootFolder == null)
                {
                    rootFolder = new BaiduFolder(this);
                }
                return rootFolder;
            }
        }

        #region ISession Members

        public string BasePath { get; set; }

        public IPath PathHelper { get; protected set; }

        public IFolder Folder
        {
            get { return RootFolder; }
        }

        protected string ConfigPath { get; set; }

        /// <summary>
        /// SetStorageInfo fills the value only when a token and an API session exist, so without
        /// them this returns null, and the next read tries again.
        /// </summary>
        public IStorageInfo StorageInfo
        {
            get
            {
                if (storageInfo == null)
                {
                    this.SetStorageInfo();
                }
                return storageInfo;
            }
            protected set { storageInfo = value; }
        }

        /// <summary>
        /// RefreshConfig sets the name only when the configuration holds a token, so it can still
        /// be null after this call.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                if (null == friendlyName)
                {
                    RefreshConfig();
                }
                return friendlyName;
            }
            protected set
            {
                friendlyName = value;
            }
        }
        #endregion

        public BaiduAppSettings AppSettings { get; set; }

        /// <summary>
        /// Lazy like FriendlyName: a null session triggers RefreshConfig, which creates one only
        /// from a stored token.
        /// </summary>
        public ElsaVio.Session BaiduApiSession
        {
            get
            {
                if (null == baiduApiSession)
                {
                    RefreshConfig();
                }

                return baiduApiSession;
            }
            set
            {
                baiduApiSession = value;
            }
        }

        protected SecureString ApplicationKey { get; set; }
        protected SecureString ApplicationSecret { get; set; }
        private AccessToken Token { get; set; }
        private AccessToken RefreshToken { get; set; }
        protected DateTime TokenExpiration { get; set; }

        #region ILazySession Members

        /// <summary>
        /// Static, so every BaiduSession in the process shares one lock over configuration loading,
        /// edits and saves.
        /// </summary>
        protected static object ConfigLock { get; set; }

        static BaiduSession()
        {
            ConfigLock = new object();
        }
        #endregion

        #region ISessionAuthentication Members

        public bool UseSnapshot { get; set; }

        public ILog Log { get; protected set; }

        public object Tag { get; set; }

        public ulong FileSizeLimit { get; set; }

        public ulong DataRateLimit { get; set; }

        public string DataPath { get; set; }

        public System.Configuration.Configuration SessionConfiguration { get; set; }

        public WDTransport.Factories.IBlacklist Blacklist
        {
            get { return WDTransportBaidu.Factories.BaiduBlacklist.Blacklist; }
        }

        public IFolder Snapshot(bool enlistWriters = false)
        {
            throw new NotSupportedException();
        }

        public IJournal CreateJournal()
        {
            return new BaiduJournal(this);
        }

        /// <summary>
        /// Only clears the in-memory token and API session; the saved configuration keeps its
        /// tokens.
        /// </summary>
        public void Dispose()
        {
            Logout();
        }

        public bool HasValidCredentials
        {
            get
            {
                return GetHasValidCredentials();
            }
        }

        /// <summary>
        /// Credentials count as valid when, after the configuration is reloaded, both a token and
        /// an API session exist. Baidu API error code 110 gives false, and other API errors
        /// propagate.
        /// </summary>
        public bool GetHasValidCredentials()
        {
            try
            {
                RefreshConfig();
            }
            catch (ElsaVio.BaiduApiException e)
            {
                if (e.Code == 110)
                {
                    return false;
                }
                throw e;
            }

            if (Token == null || BaiduApiSession == null)
            {
                return false;
            }

            // Rebuilds BasePath from the first token of the root folder's transport path plus the
            // Baidu user name, for example "baidu:" + name + "\", then replaces the root folder.
            string[] tokens = RootFolder.TransportPath.Split(new char[] { ':', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            BasePath = tokens[0] + ':' + FriendlyName + '\\';
            StringBuilder sb = new StringBuilder(BasePath);
            for (int i = 3; i < tokens.Length; i++)
            {
                sb.AppendFormat(@"{0}\", tokens[i]);
            }
            this.rootFolder = new BaiduFolder(this);
            return true;
        }

        public void Login()
        {
            GetHasValidCredentials();
        }

        /// <summary>
        /// Drops the token and the API session so that the next lazy read reloads them from the
        /// configuration.
        /// </summary>
        public void Logout()
        {
            Token = null;
            BaiduApiSession = null;
        }

        public Task<bool> HasValidCredentialsTask()
        {
            return Task.Factory.StartNew(() => this.GetHasValidCredentials());
        }

        /// <summary>
        /// Makes one quota request to the service; does nothing when the token or the API session
        /// is missing.
        /// </summary>
        protected void SetStorageInfo()
        {

            if (Token != null && BaiduApiSession != null)
            {

                ElsaVio.Quota quota = new ElsaVio.Quota(BaiduApiSession);
                ElsaVio.DataContracts.QuotaInformation quotaInformation = quota.GetQuotaInformation();

                StorageInfo = new BaiduStorageInfo(quotaInformation, this.BasePath);
            }
        }

        /// <summary>
        /// Tag carries data both ways: it holds the authorization URL while requestCredentials
        /// runs, and its string form is then read back as the authorization code. A null or false
        /// result clears Token and FriendlyName and is returned unchanged.
        /// </summary>
        public bool? GetAccessToken(Uri requestUrl, Uri loginUrl, Uri accessUrl, WDTransport.Factories.RequestCredentials<WDTransport.Factories.ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            ElsaVio.Authorize authorize = new ElsaVio.Authorize();
            Tag = new Uri(authorize.AuthorizationUrl);
            bool? isComplete = requestCredentials(this, null, null);
            if (!isComplete.HasValue || !isComplete.Value)
            {
                Token = null;
                FriendlyName = null;
                return isComplete;
            }

            string code = this.Tag.ToString();

            ElsaVio.DataContracts.AuthorizationInformation authorizationInformation = authorize.GetAccessToken(code);

            Token = (AccessToken)authorizationInformation.AccessToken;
            RefreshToken = (AccessToken)authorizationInformation.RefreshToken;
            // The stored expiry is a day before the token's, so the token is refreshed in time.
            TokenExpiration = DateTime.Now + TimeSpan.FromSeconds(authorizationInformation.ExpiresIn) - TimeSpan.FromDays(1.0);

            CreateBaiduApiSession(authorizationInformation);

            // Needs the API session created just above, because the user-name request goes through
            // it.
            GetBaiduUserName();

            return isComplete;
        }

        /// <summary>
        /// One user-information request through the current API session; it sets FriendlyName from
        /// the reply.
        /// </summary>
        protected void GetBaiduUserName()
        {
            ElsaVio.Users users = new ElsaVio.Users(this.BaiduApiSession);
            ElsaVio.DataContracts.UserInformation userInformation = users.GetUserInformation();
            this.FriendlyName = userInformation.UserName;
        }

        /// <summary>
        /// Any exception, not only API errors, is turned into false here.
        /// </summary>
        private bool TryGetHasValidCredentials()
        {
            try
            {
                return this.HasValidCredentials;
            }
            catch
            {
                // DONT CARE (unable to connect to internet)
            }
            return false;
        }
        public void Authorize(WDTransport.Factories.RequestCredentials<WDTransport.Factories.ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            // The check reloads the configuration; network failures during the check count as invalid credentials, which sends the user
            // through sign-in again.
            if (!TryGetHasValidCredentials())
            {
                bool? isComplete = GetAccessToken(null, null, null, requestCredentials);
                // A cancelled sign-in has no tokens to write.
                if (!isComplete.HasValue || !isComplete.Value)
                {
                    throw new UnauthorizedAccessException();
                }

                // Writes the token, its expiry, the refresh token and the display name, adds
                // RequestsPerMinute only if it is missing, then saves once.
                lock (ConfigLock)
                {
                    SetSetting("Token", Token.Encrypted);

                    // DateTime.ToString() uses the current culture's default format.
                    string tokenExpirationText = TokenExpiration.ToString();
                    SetSetting("TokenExpiration", tokenExpirationText);

                    SetSetting("RefreshToken", RefreshToken.Encrypted);

                    SetSetting("DisplayName", FriendlyName);

                    //Default for the maximum requests per minute
                    if (this.SessionConfiguration.AppSettings.Settings["RequestsPerMinute"] == null)
                    {
                        this.SessionConfiguration.AppSettings.Settings.Add("RequestsPerMinute", "95");
                    }

                    this.SessionConfiguration.Save();
                }
            }
        }

        /// <summary>
        /// Adds the key or overwrites its value in memory only; callers must call Save on the
        /// configuration to persist it.
        /// </summary>
        private void SetSetting(string key, string value)
        {
            if (this.SessionConfiguration.AppSettings.Settings[key] == null)
            {
                this.SessionConfiguration.AppSettings.Settings.Add(key, value);
            }
            else
            {
                this.SessionConfiguration.AppSettings.Settings[key].Value = value;
            }
        }

        /// <summary>
        /// Resolves the path as a BaiduFolder under the root and returns that folder's Exists
        /// result.
        /// </summary>
        public bool Exists(string path)
        {
            BaiduFolder atPath = new BaiduFolder(this.Folder, path);
            return atPath.Exists;
        }

        /// <summary>
        /// Fetches metadata for the path's API form with one request. Only the Directory flag is
        /// ever set, so a file returns no flags at all.
        /// </summary>
        public WDTransport.Functions.ItemAttributes GetAttributes(string path)
        {
            ElsaVio.Item item = new ElsaVio.Item(this.BaiduApiSession);
            BaiduPath p = this.PathHelper as BaiduPath;
            string apiPath = p.GetApiPath(path);
            ElsaVio.DataContracts.MetaData metaData = item.GetMetaData(apiPath);

            ItemAttributes retAttributes = 0;
            if (metaData.IsDirectory)
            {
                retAttributes |= ItemAttributes.Directory;
            }

            return retAttributes;
        }

        /// <summary>
        /// Trims slashes from both ends of each token, so "docs\" becomes "docs".
        /// </summary>
        public string[] Tokenize(string path)
        {
            var tokens = this.PathHelper.Tokenize(path);
            return tokens.Select((t) => { return t.Trim(new char[] { '\\', '/' }); }).ToArray();
        }

        public bool IsPathRooted(string path)
        {
            return this.PathHelper.IsRooted(path);
        }

        /// <summary>
        /// Order of rules: null arguments throw, an empty part returns the other part, and a rooted
        /// path2 replaces path1. Otherwise the API form of path2, without its leading '/', is
        /// appended, and at the end every '/' becomes '\'.
        /// </summary>
        public string CombinePath(string path1, string path2)
        {
            if (path1 == null || path2 == null)
            {
                throw new ArgumentNullException(path1 == null ? "path1" : "path2");
            }
            if (path2.Length == 0)
            {
                return path1;
            }
            if (path1.Length == 0)
            {
                return path2;
            }
            if (this.IsPathRooted(path2))
            {
                return path2;
            }

            BaiduPath p = (this.PathHelper as BaiduPath);
            p.GetApiPath(path1);
            string path = p.GetApiPath(path2);
            if (path.StartsWith("/"))
            {
                path = path.Remove(0, "/".Length);
            }

            string absolutePath;
            // A separator is inserted only when path1 does not already end in '\', '/' or ':'. For
            // example, "baidu:\docs" with an API form of "/a/b" gives "baidu:\docs\a\b" on
            // Windows.
            char c = path1[path1.Length - 1];
            if (c != Path.DirectorySeparatorChar && c != Path.AltDirectorySeparatorChar && c != Path.VolumeSeparatorChar)
            {
                absolutePath = path1 + Path.DirectorySeparatorChar + path;
            }
            else
            {
                absolutePath = path1 + path;
            }

            absolutePath = absolutePath.Replace("/", @"\");
            return absolutePath;
        }

        #region Configuration

        /// <summary>
        /// Does nothing without a ConfigPath. When a token is stored, it also makes a user-name
        /// request over the network and updates DisplayName.
        /// </summary>
        protected void RefreshConfig()
        {
            lock (ConfigLock)
            {
                if (!string.IsNullOrEmpty(this.ConfigPath))
                {
                    this.SessionConfiguration = WDTransport.Helpers.SessionConfigurationHelper.CreateOrOpenSessionConfiguration(this.ConfigPath, this);
                    this.AppSettings = new BaiduAppSettings(this.SessionConfiguration.AppSettings.Settings);
                    // ServiceRoot is static, so loading one session's settings sets the service
                    // root for every session in the process.
                    ElsaVio.BaiduRestCaller.ServiceRoot = this.AppSettings.ServiceRoot;
                    if (!string.IsNullOrEmpty(this.AppSettings.Token))
                    {
                        Token = new AccessToken(this.AppSettings.Token);
                        RefreshToken = new AccessToken(this.AppSettings.RefreshToken);
                        TokenExpiration = this.AppSettings.TokenExpiration;
                        var authorizationInformation = new ElsaVio.DataContracts.AuthorizationInformation();
                        authorizationInformation.AccessToken = Token.Unencrypted;
                        authorizationInformation.RefreshToken = RefreshToken.Unencrypted;

                        this.CreateBaiduApiSession(authorizationInformation);

                        GetBaiduUserName();

                        SetSetting("DisplayName", FriendlyName);
                    }

                    // A failed save is ignored; the settings loaded above remain in use.
                    try
                    {
                        this.SessionConfiguration.Save();
                    }
                    catch
                    {
                        //DONT CARE
                    }
                }
            }
        }

        /// <summary>
        /// Reads AppSettings, so RefreshConfig must have loaded the settings first.
        /// </summary>
        private void CreateBaiduApiSession(ElsaVio.DataContracts.AuthorizationInformation authorizationInformation)
        {
            // The API session throttles per 3 seconds, 20 of them a minute, so the value is divided
            // by 20: the default of 95 per minute gives 4 (integer division), 80 a minute.
            int requestsPer3Seconds = AppSettings.RequestsPerMinute / 20;
            BaiduApiSession = new ElsaVio.Session(authorizationInformation, this.TokenExpiration, requestsPer3Seconds);
            // Each new API session gets this handler, so tokens it refreshes are copied back and
            // saved.
            BaiduApiSession.TokenRefreshedEvent += BaiduApiTokenRefreshed;
        }

        /// <summary>
        /// Copies the refreshed access token, refresh token and expiry from the API session into
        /// this session before persisting them.
        /// </summary>
        private void BaiduApiTokenRefreshed()
        {
            this.Token = (AccessToken)this.BaiduApiSession.AccessToken;
            this.RefreshToken = (AccessToken)this.BaiduApiSession.AuthorizationInformation.RefreshToken;
            this.TokenExpiration = this.BaiduApiSession.TokenExpirationTime;

            // Under ConfigLock, as RefreshConfig and Authorize edit and save the configuration.
            lock (ConfigLock)
            {
                this.SetSetting("Token", this.Token.Encrypted);

                string tokenExpirationText = this.TokenExpiration.ToString();
                this.SetSetting("TokenExpiration", tokenExpirationText);

                this.SetSetting("RefreshToken", this.RefreshToken.Encrypted);

                this.SessionConfiguration.Save();
            }
        }
        #endregion Configuration
        #endregion ISessionAuthentication Members

        /// <summary>
        /// Returns a new default Version, 0.0, on every read.
        /// </summary>
        public Version VersionInfo
        {
            get { return new Version(); }
        }
    }
}
