namespace WDTransportMyCloud.ConnectionStates
{
    /// <summary>
    /// Signs in at url, then calls the first action on success, the second when sign-in is refused
    /// and the third when the device cannot be reached.
    /// </summary>
    public delegate void LoginAction<T1, T2, T3, T4>(T1 url, T2 success, T3 authenticationFail, T4 connectFail);

    /// <summary>
    /// Asks the central server for the device's current LAN and WAN URLs (secure and not) and
    /// connection type, given the ones known; reports through the actions and hands the new values
    /// to the setters.
    /// </summary>
    public delegate void RedirectUpdateAction<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14>(T1 lanUrl, T2 lanSecureUrl, T3 wanUrl, T4 wanSecureUrl,
        T5 connectionType, T6 urlChange, T7 noUrlChange, T8 authenticationFail, T9 connectFail, T10 setLanUrl, T11 setSecureLanUrl, T12 setWanUrl,
        T13 setSecureWanUrl, T14 setConnectionType);

    public delegate void UrlChanged<T1, T2>(T1 url, T2 urlSecure);

    public delegate void NoUrlChanged();

    public delegate void UrlIsPending();

    public delegate void UrlNoAccess();

    public delegate void UrlNoConnect();

    public delegate void UrlOffline();
}
