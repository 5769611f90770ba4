namespace ElsaVio
{
    using ElsaVio.DataContracts;

    /// <summary>
    /// See http://developer.baidu.com/wiki/index.php?title=docs/cplat/media for info
    /// </summary>
    public class Users : SessionContainer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Users"/> class.
        /// </summary>
        /// <param name="session">
        /// The session.
        /// </param>
        public Users(Session session)
            : base(session)
        {
        }

        /// <summary>
        /// Get user information
        /// </summary>
        /// <returns>
        /// Payload with user information
        /// </returns>
        public UserInformation GetUserInformation()
        {
            // An empty second part is passed because the URL is replaced below.
            BaiduRestCaller caller = CreateRestCaller("getLoggedInUser", string.Empty);

            // User details live under the passport path, not the default API base, so the URL is
            // overridden after the caller is created.
            caller.ApiUrl = BaiduRestCaller.UsersUrl;
            return caller.GetRequest(typeof(UserInformation)) as UserInformation;
        }
    }
}
