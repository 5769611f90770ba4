/*
 * Declares settable strings for two URLs and a session reference key.
 */
using System;

namespace WDTransport.Data
{
    public interface ISamlAuthorization
    {
        String AuthorizationCallbackUrl { get; set; }
        String AuthorizationRequestUrl { get; set; }
        String SessionReferenceKey { get; set; }
    }
}
