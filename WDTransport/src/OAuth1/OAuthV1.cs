using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using WDTransport.Factories;

namespace WDTransport.OAuth1
{
    /// <summary>
    /// OAuth 1.0 request signing (HMAC-SHA1) with the application key and secret and the user's
    /// token and token secret.
    /// </summary>
    public class OAuthV1
    {
        private static readonly Random NonceSource = new Random();

        public SecureString ApplicationKey { get; set; }
        public SecureString ApplicationSecret { get; set; }
        public SecureString Token { get; set; }
        public SecureString TokenSecret { get; set; }

        /// <summary>
        /// Gets an access token, asking the user through requestCredentials; a transport that signs
        /// in with OAuth overrides it.
        /// </summary>
        public virtual bool? GetAccessToken(Uri requestUrl, Uri loginUrl, Uri accessUrl, RequestCredentials<ISession, Action<String>, Action<SecureString>> requestCredentials)
        {
            return null;
        }

        /// <summary>
        /// The url with the OAuth parameters and their signature added to its query.
        /// </summary>
        public string GetSignedUrl(Uri url, string method)
        {
            var query = HttpUtility.ParseQueryString(url.Query);
            var parameters = query.AllKeys.Where(k => k != null).Select(k => new KeyValuePair<string, string>(k, query[k])).ToList();
            parameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", Plain(ApplicationKey)));
            lock (NonceSource)
                parameters.Add(new KeyValuePair<string, string>("oauth_nonce", NonceSource.Next(123400, 9999999).ToString()));
            parameters.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
            parameters.Add(new KeyValuePair<string, string>("oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString()));
            parameters.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));
            string token = Plain(Token);
            if (token.Length > 0)
                parameters.Add(new KeyValuePair<string, string>("oauth_token", token));

            string normalized = string.Join("&", parameters.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => Encode(p.Key) + "=" + Encode(p.Value)));
            string baseUrl = url.GetLeftPart(UriPartial.Path);
            string signatureBase = method.ToUpperInvariant() + "&" + Encode(baseUrl) + "&" + Encode(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(Plain(ApplicationSecret)) + "&" + Encode(Plain(TokenSecret)))))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
                return baseUrl + "?" + normalized + "&oauth_signature=" + Encode(signature);
            }
        }

        private static string Plain(SecureString value)
        {
            return value == null ? string.Empty : value.ConvertToUnsecureString();
        }

        /// <summary>
        /// RFC 3986 percent-encoding, as OAuth requires.
        /// </summary>
        private static string Encode(string value)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "-._~".IndexOf(c) >= 0)
                    result.Append(c);
                else
                    result.AppendFormat("%{0:X2}", b);
            }
            return result.ToString();
        }
    }
}
