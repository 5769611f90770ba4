using System.Security;
using WDTransport;

namespace WDTransportBaidu.Functions
{
    /// <summary>
    /// Helper class to return the unencrypted access token in a string just-in-time
    /// as it is needed only.
    /// </summary>
    internal class AccessToken
    {
        /// <summary>
        /// Constructor. We take the string and convert it to a SecureString
        /// which is then encrypted.
        /// </summary>
        /// <param name="encryptedSecureToken"></param>
        public AccessToken(string encryptedSecureToken)
        {
            // The incoming string is treated as already encrypted, unlike the implicit string
            // conversion, which encrypts plain text first.
            EncryptedSecureToken = encryptedSecureToken.ConvertToEncryptedSecureString();
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        private AccessToken() { }

        /// <summary>
        /// Implicit operator so we can assign a string.
        /// </summary>
        /// <param name="token">String of the token.</param>
        /// <returns>A wrapped access token.</returns>
        public static implicit operator AccessToken(string token)
        {
            AccessToken t = new AccessToken();
            // A null or empty token leaves EncryptedSecureToken null, so Unencrypted and Encrypted
            // both return null.
            if(!string.IsNullOrEmpty(token))
            {
                // Plain text is encrypted in two steps: to a SecureString, then to an encrypted
                // string, which is then held again as a SecureString.
                var s = token.ConvertToSecureString();
                var encrypted = s.ConvertToEncryptedString();
                t.EncryptedSecureToken = encrypted.ConvertToEncryptedSecureString();
            }
            return t;
        }

        /// <summary>
        /// An unencrypted/decrypted version of the token.
        /// </summary>
        public string Unencrypted
        {
            get
            {
                if(EncryptedSecureToken != null)
                {
                    // Decrypts on every read, so callers should fetch this just before use and not
                    // cache the result.
                    return EncryptedSecureToken.ConvertToUnsecureString();
                }

                return null;
            }
        }

        /// <summary>
        /// An encrypted version of the token. This can be stored and then loaded
        /// and converted back to a SecureString and decrypted when needed.
        /// </summary>
        public string Encrypted
        {
            get
            {
                if(EncryptedSecureToken != null)
                {
                    return EncryptedSecureToken.ConvertToEncryptedString();
                }

                return null;
            }
        }

        /// <summary>
        /// The encrypted copy of the Access Token.
        /// </summary>
        protected SecureString EncryptedSecureToken { get; set; }
    }
}
