/*
 * Plain settable implementation of ISamlAuthorization holding three strings, with no validation or
 * behavior of its own.
 */
using System;

namespace WDTransport.Data
{
    public class SamlAuthorization : ISamlAuthorization
    {
        public String AuthorizationCallbackUrl { get; set; }
        public String AuthorizationRequestUrl { get; set; }
        public String SessionReferenceKey { get; set; }
    }
}
