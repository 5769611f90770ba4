namespace ElsaVio
{
    using System;

    using ElsaVio.DataContracts;

    /// <summary>
    /// See http://developer.baidu.com/wiki/index.php?title=docs/oauth
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Session"/> class.
        /// </summary>
        /// <param name="authorizationInformation">initial authorization token</param>
        /// <param name="tokenExpirationTime">when authorizationInformation will expire</param>
        /// <param name="requestsPer3Seconds">The maximum amount of calls you may use on this session</param>
        public Session(AuthorizationInformation authorizationInformation, DateTime tokenExpirationTime, int requestsPer3Seconds)
        {
            this.AuthorizationInformation = authorizationInformation;
            this.TokenExpirationTime = tokenExpirationTime;
            // Every caller built from this session shares this one throttler, so the limit counts
            // requests across all of them.
            this.Throttler = new Throttler(requestsPer3Seconds, TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Delegate def for handling tokens refreshed
        /// </summary>
        public delegate void TokenRefreshedHandler();

        /// <summary>
        /// Event called when token is refreshed
        /// </summary>
        private TokenRefreshedHandler tokenRefreshedEvent;

        /// <summary>
        /// Event called when token is refreshed
        /// </summary>
        public event TokenRefreshedHandler TokenRefreshedEvent
        {
            add 
            { 
                TokenRefreshedHandler original;
                TokenRefreshedHandler replacement;

                // Lock-free add: retry until no other thread has swapped the delegate between the
                // read and the CompareExchange, so no subscriber is lost.
                do
                {
                    original = this.tokenRefreshedEvent;
                    replacement = (TokenRefreshedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.tokenRefreshedEvent, replacement, original) != original);
            }
            remove 
            {
                TokenRefreshedHandler original;
                TokenRefreshedHandler replacement;

                // Same retry loop as add; removing a handler that was never added leaves the list
                // unchanged.
                do
                {
                    original = this.tokenRefreshedEvent;
                    replacement = (TokenRefreshedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref this.tokenRefreshedEvent, replacement, original) != original);
            }
        }

        /// <summary>
        /// Gets or sets information about token
        /// </summary>
        public AuthorizationInformation AuthorizationInformation { get; set; }

        /// <summary>
        /// Gets access token.
        /// If near expiration time, automatically call refresh.
        /// </summary>
        public string AccessToken
        {
            get
            {
                // Refresh 10 seconds early so a token does not expire while a request using it is
                // in flight.
                DateTime refreshWindow = DateTime.Now + TimeSpan.FromSeconds(10);
                // DateTime.MinValue means no known expiry, so the token is never refreshed
                // automatically.
                if (this.TokenExpirationTime != DateTime.MinValue && refreshWindow > this.TokenExpirationTime)
                {
                    this.RefreshToken();
                }

                return this.AuthorizationInformation.AccessToken;
            }
        }

        /// <summary>
        /// Gets or sets when access token expires
        /// </summary>
        public DateTime TokenExpirationTime { get; set; }

        /// <summary>
        /// Gets or sets throttler, if any
        /// </summary>
        protected Throttler Throttler { get; set; }

        /// <summary>
        /// Create a new baidu rest caller
        /// </summary>
        /// <returns>configured BaiduRestCaller</returns>
        public virtual BaiduRestCaller CreateRestCaller()
        {
            return new BaiduRestCaller(this.Throttler);
        }

        /// <summary>
        /// Refresh the current AccessToken
        /// </summary>
        public void RefreshToken()
        {
            // Time is taken before the call, so network delay shortens the computed lifetime
            // rather than extending it past the real expiry.
            DateTime currentTime = DateTime.Now;
            BaiduRestCaller caller = this.CreateRestCaller();
            Authorize authorizationApi = new Authorize();
            this.AuthorizationInformation = authorizationApi.RefreshToken(this.AuthorizationInformation, caller);
            // For example, ExpiresIn of 2592000 seconds gives an expiry 30 days after the refresh
            // started.
            this.TokenExpirationTime = currentTime + TimeSpan.FromSeconds(this.AuthorizationInformation.ExpiresIn);

            // handle event; read once, so a handler removed meanwhile does not leave it null here
            var tokenRefreshed = this.tokenRefreshedEvent;
            if (tokenRefreshed != null)
            {
                // Handlers run synchronously on the refreshing thread, after the new token and
                // expiry are stored.
                tokenRefreshed();
            }
        }
    }
}
