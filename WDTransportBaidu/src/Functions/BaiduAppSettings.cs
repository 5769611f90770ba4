using System;
using System.Linq;
using System.Configuration;

namespace WDTransportBaidu.Functions
{
    /// <summary>
    /// Sets the Baidu Application settings so we have explicit strongly-typed
    /// parameters to access certain settings.
    /// 
    /// This class is created before an API Session to take the stored Application
    /// settings and store them in local properties. The credentials are stored
    /// back to the local Application settings when the API Session is disposed.
    /// 
    /// Since the configuration extends kept alive (in semi-shared memory for
    /// the transport API DLL) we sometimes need to load/reload this class to
    /// get any new settings.
    /// </summary>
    public class BaiduAppSettings
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="appSettings"></param>
        public BaiduAppSettings(KeyValueConfigurationCollection appSettings)
        {
            Settings = appSettings;
        }

        /// <summary>
        /// The Baidu API Key for the app.
        /// </summary>
        public string BaiduApiKey
        {
            get
            {
                // Throws if the key is absent, because the indexer returns null; unlike Token,
                // there is no default here.
                return Settings["BaiduApiKey"].Value;
            }
        }

        /// <summary>
        /// The Baidu API URL for OAuth to start the authorization session.
        /// </summary>
        public string BaiduAuthUrl
        {
            get
            {
                return Settings["BaiduAuthUrl"].Value;
            }
        }

        /// <summary>
        /// The token to store, or the current token.
        /// 
        /// When getting a new token, we store it for the next session (if the user) so there's no
        /// need to login again.
        /// </summary>
        public string Token
        {
            get
            {
                // Returns an empty string, not null, when no token has been stored.
                return GetStringValue("Token");
            }
        }

        /// <summary>
        /// The expiration of the token.
        /// 
        /// If this is expired we will need the user to go through the login process and
        /// initialize a new token.
        /// </summary>
        public DateTime TokenExpiration
        {
            get
            {
                // DateTime.MinValue means no expiration is stored, which reads as already expired.
                return GetDateTimeValue("TokenExpiration");
            }
        }

        /// <summary>
        /// The refresh token for the next web request to an API.
        /// </summary>
        public string RefreshToken
        {
            get
            {
                return GetStringValue("RefreshToken");
            }
        }

        /// <summary>
        /// The number of requests that are allowed per minute.
        /// </summary>
        /// <summary>
        /// What goes before the service host names (BaiduRestCaller.ServiceRoot); "https://" when
        /// the setting is missing.
        /// </summary>
        public string ServiceRoot
        {
            get
            {
                string serviceRoot = GetStringValue("BaiduServiceRoot");
                return serviceRoot.Length == 0 ? "https://" : serviceRoot;
            }
        }

        public int RequestsPerMinute
        {
            get
            {
                // Default of 80 requests per minute when the setting is missing.
                int requestsPerMinute = 80;

                if(Settings.AllKeys.Contains("RequestsPerMinute"))
                {
                    // A value that is present but not an integer throws FormatException instead of
                    // falling back to the default.
                    requestsPerMinute = int.Parse(Settings["RequestsPerMinute"].Value);
                }

                return requestsPerMinute;
            }
        }

        /// <summary>
        /// The actual app settings.
        /// </summary>
        public KeyValueConfigurationCollection Settings { get; set; }

        /// <summary>
        /// Helper function for returning the value for the given string key.
        /// </summary>
        /// <param name="key">The key to reference.</param>
        /// <returns>A string value of the value in the configuration.</returns>
        protected string GetStringValue(string key)
        {
            string value = string.Empty;
            if(Settings.AllKeys.Contains(key))
            {
                value = Settings[key].Value;
            }

            return value;
        }

        /// <summary>
        /// Helper function for returning a new date/time for the given string key.
        /// </summary>
        /// <param name="key">The key to reference.</param>
        /// <returns>A date/time value of the value in the configuration.</returns>
        protected DateTime GetDateTimeValue(string key)
        {
            DateTime DateTime = DateTime.MinValue;

            if(Settings.AllKeys.Contains(key))
            {
                // Parsed with the current culture, so the stored format must match the machine's
                // culture.
                DateTime = DateTime.Parse(Settings[key].Value);
            }

            return DateTime;
        }
    }
}
