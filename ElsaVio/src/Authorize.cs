/*
 * Builds the OAuth 2.0 approval link for a user, then exchanges the returned code, or a stored
 * refresh token, for a new AuthorizationInformation. Both token calls go through InitRestCaller.
 * It points a BaiduRestCaller at the token operation and adds the client credentials, so each
 * caller sets only its grant-specific query parameters before the GET.
 */
#region

using ElsaVio.DataContracts;

#endregion

namespace ElsaVio
{
    public class Authorize
    {
        protected const string CLIENT_ID = "YOUR_CLIENT_ID";
        protected const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";

        public Authorize()
        {
            // The redirect_uri value "oob" here is sent again in GetAccessToken's exchange,
            // because OAuth 2.0 requires the two values to match.
            AuthorizationUrl = string.Format("{0}/authorize?response_type=code&client_id={1}&redirect_uri=oob&scope=basic+netdisk",
                                             BaiduRestCaller.OAuth2Url, CLIENT_ID);
        }

        public string AuthorizationUrl { get; set; }

        public AuthorizationInformation GetAccessToken(string authorizationCode)
        {
	        // No throttler is passed, so this call never waits on CheckThrottle.
	        BaiduRestCaller restCaller = new BaiduRestCaller(null);
            InitRestCaller(restCaller);

            restCaller.QueryParameters["grant_type"] = "authorization_code";
            restCaller.QueryParameters["code"] = authorizationCode;
            restCaller.QueryParameters["redirect_uri"] = "oob";

	        return restCaller.GetRequest(typeof (AuthorizationInformation)) as AuthorizationInformation;
        }

        public AuthorizationInformation RefreshToken(AuthorizationInformation authorizationInformation, BaiduRestCaller restCaller)
        {
            // Overwrites ApiUrl and Operation on the given caller, so a caller built for file
            // operations can be reused here. Query parameters it already holds, such as
            // access_token, are kept and sent with the refresh.
            InitRestCaller(restCaller);

            restCaller.QueryParameters["grant_type"] = "refresh_token";
            restCaller.QueryParameters["refresh_token"] = authorizationInformation.RefreshToken;
            restCaller.QueryParameters["scope"] = authorizationInformation.Scope;

	        return restCaller.GetRequest(typeof (AuthorizationInformation)) as AuthorizationInformation;
        }

		protected void InitRestCaller(BaiduRestCaller restCaller)
		{
			restCaller.ApiUrl = BaiduRestCaller.OAuth2Url;
			restCaller.Operation = "token";

			restCaller.QueryParameters["client_id"] = CLIENT_ID;
			restCaller.QueryParameters["client_secret"] = CLIENT_SECRET;
		}
    }
}
