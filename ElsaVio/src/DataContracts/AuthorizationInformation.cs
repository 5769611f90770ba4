/*
 * Holds the token endpoint's JSON reply. Authorize.RefreshToken sends the RefreshToken and Scope
 * from an earlier reply back in the next refresh request.
 */
#region

using System.Runtime.Serialization;

#endregion

namespace ElsaVio.DataContracts
{
    [DataContract]
    public class AuthorizationInformation
    {
        #region Properties

        /// <summary>
        /// Lifetime of the access token in seconds, as OAuth 2.0 defines expires_in.
        /// </summary>
        [DataMember(Name = "expires_in")]
        public int ExpiresIn { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "session_secret")]
        public string SessionSecret { get; set; }

        [DataMember(Name = "session_key")]
        public string SessionKey { get; set; }

        [DataMember(Name = "scope")]
        public string Scope { get; set; }

        #endregion
    }
}
