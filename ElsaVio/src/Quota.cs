namespace ElsaVio
{
    using ElsaVio.DataContracts;

    /// <summary>
    /// See http://developer.baidu.com/wiki/index.php?title=docs/cplat/media for info
    /// </summary>
    public class Quota : SessionContainer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Quota"/> class.
        /// </summary>
        /// <param name="session">
        /// The session.
        /// </param>
        public Quota(Session session)
            : base(session)
        {
        }

        /// <summary>
        /// Get quota information
        /// </summary>
        /// <returns>
        /// Payload with quota information
        /// </returns>
        public QuotaInformation GetQuotaInformation()
        {
            // Builds a call for the "quota" method "info" on the session's shared throttler.
            BaiduRestCaller caller = CreateRestCaller("quota", "info");
            // The "as" cast yields null if the reply does not deserialize to QuotaInformation, so
            // callers must handle a null result.
            return caller.GetRequest(typeof(QuotaInformation)) as QuotaInformation;
        }
    }
}
