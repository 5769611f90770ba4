/*
 * Unit tests that need no server beyond one local HTTP listener. They check how SessionFactory and
 * BlacklistFactory treat a path that no plugin claims, and how ToTransportException maps web, COM
 * and CLR exceptions to transport exception types. They also check that secure strings survive
 * plain and encrypted round trips, and that each ChangeReasons helper answers only for its own
 * flag. Each test builds its own input, so the classes share no state and can run in any order.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using Xunit;

namespace WDTransport.Tests
{
    public class SessionFactoryTests
    {
        [Fact]
        public void EmptyPathGivesNoSession()
        {
            // An empty or a null path yields null rather than an exception, unlike the unclaimed
            // path in the next test.
            Assert.Null(SessionFactory.GetSession("", "cfg"));
            Assert.Null(SessionFactory.GetSession(null, "cfg"));
        }

        [Fact]
        public void PathNoPluginClaimsIsNotSupported()
        {
            // The exception message is the path itself, exactly as it was passed, so a caller can
            // report which path had no plugin.
            var e = Assert.Throws<NotSupportedException>(() => SessionFactory.GetSession(@"nosuch:x\y\", "cfg"));
            Assert.Equal(@"nosuch:x\y\", e.Message);
        }

        [Fact]
        public void PathNoBlacklistClaimsIsNotBlacklisted()
        {
            // Unlike GetSession, an unclaimed path is no error here: there is simply no blacklist,
            // and IsBlacklisted answers false even for Thumbs.db, which the Dropbox tests report
            // as blacklisted under a dropbox path.
            Assert.Null(BlacklistFactory.GetBlacklist(@"nosuch:x\y\"));
            Assert.False(BlacklistFactory.IsBlacklisted(@"nosuch:x\y\Thumbs.db"));
        }
    }

    public class TransportExceptionTests
    {
        [Theory]
        [InlineData(WebExceptionStatus.ConnectFailure, typeof(ConnectionException))]
        [InlineData(WebExceptionStatus.NameResolutionFailure, typeof(ConnectionException))]
        [InlineData(WebExceptionStatus.Timeout, typeof(WDTransport.Extensions.TimeoutException))]
        public void WebStatusWithoutResponseIsMapped(WebExceptionStatus status, Type expected)
        {
            // These WebExceptions have no Response, so only the status can decide the mapped type,
            // and the original must stay reachable as InnerException.
            var web = new WebException("failed", status);
            Exception mapped = web.ToTransportException();
            Assert.IsType(expected, mapped);
            Assert.Same(web, mapped.InnerException);
        }

        [Fact]
        public void UnmappedWebStatusIsReturnedAsItIs()
        {
            // A status outside the mapping gives back the very same instance, not a wrapper around
            // it.
            var web = new WebException("failed", WebExceptionStatus.SendFailure);
            Assert.Same(web, web.ToTransportException());
        }

        [Theory]
        [InlineData(401, typeof(InvalidUserException))]
        [InlineData(404, typeof(NotFoundException))]
        [InlineData(507, typeof(DeviceFullException))]
        public void HttpStatusDecidesOverWebStatus(int status, Type expected)
        {
            // The listener answers the single request with the test's status code, so GetResponse
            // throws a WebException that carries a real HTTP response; the test then checks that
            // the HTTP status code decides the mapped type.
            var listener = new HttpListener();
            // Random.Next excludes its upper bound, so the port lies between 20000 and 39999, and
            // it must be free for Start to succeed.
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            try
            {
                // The callback handles one context only; a second request would get no answer.
                listener.BeginGetContext(result =>
                {
                    var context = listener.EndGetContext(result);
                    context.Response.StatusCode = status;
                    context.Response.Close();
                }, null);
                var web = Assert.Throws<WebException>(() => WebRequest.Create(string.Format("http://127.0.0.1:{0}/", port)).GetResponse());
                Assert.IsType(expected, web.ToTransportException());
            }
            finally
            {
                // Closing the listener in finally frees the port even when an assertion fails.
                listener.Close();
            }
        }

        [Theory]
        [InlineData(0x80070002u, typeof(NotFoundException))]
        [InlineData(0x80070005u, typeof(AccessDeniedException))]
        [InlineData(0x80070020u, typeof(FileInUseException))]
        [InlineData(0x80070070u, typeof(DeviceFullException))]
        [InlineData(0x80070035u, typeof(DeviceNotFoundException))]
        [InlineData(0x8007049Du, typeof(JournalEntryNotFoundException))]
        public void Win32HResultIsMapped(uint hr, Type expected)
        {
            // unchecked is needed because these values exceed int.MaxValue; the cast keeps the
            // same bits as a negative int, which is the form COMException takes.
            Assert.IsType(expected, new COMException("failed", unchecked((int)hr)).ToTransportException());
        }

        [Fact]
        public void ClrExceptionsAreMappedByTheirHResult()
        {
            // System.TimeoutException is spelled out because WDTransport.Extensions has its own
            // TimeoutException, and that type is the expected result.
            Assert.IsType<WDTransport.Extensions.TimeoutException>(new System.TimeoutException().ToTransportException());
            Assert.IsType<InvalidArgumentException>(new FormatException().ToTransportException());
            Assert.IsType<BadRequestException>(new NotSupportedException().ToTransportException());
            Assert.IsType<BadRequestException>(new UriFormatException().ToTransportException());
        }

        [Fact]
        public void InnermostExceptionDecidesAndUnmappedOnesPassThrough()
        {
            var inner = new WebException("failed", WebExceptionStatus.ConnectFailure);
            // The WebException sits two levels deep, inside an InvalidOperationException inside an
            // AggregateException, and it still decides the type.
            Assert.IsType<ConnectionException>(new AggregateException(new InvalidOperationException("outer", inner)).ToTransportException());

            // This HResult is not mapped, so the call returns the innermost exception itself, not
            // the outer wrapper that was passed in.
            var unmapped = new COMException("failed", unchecked((int)0x80070057));
            Assert.Same(unmapped, new Exception("wrapper", unmapped).ToTransportException());
        }

        [Fact]
        public void TransportExceptionsCarryTheTransportFacility()
        {
            // Both values keep the low 16 bits of the Win32 HResults that map to the same types
            // above (0x0002 for NotFoundException, 0x0005 for AccessDeniedException) under a
            // different upper word; the constructor that takes an inner exception sets the same
            // HResult.
            Assert.Equal(unchecked((int)0x82000002), new NotFoundException().HResult);
            Assert.Equal(unchecked((int)0x82000005), new AccessDeniedException(new Exception("inner")).HResult);
        }
    }

    public class SecureStringTests
    {
        [Fact]
        public void PlainRoundTrip()
        {
            // The text contains a space and a non-ASCII letter, so the round trip must keep more
            // than ASCII, and the SecureString it produces is read-only.
            var secure = "pa55 wörd".ConvertToSecureString();
            Assert.True(secure.IsReadOnly());
            Assert.Equal("pa55 wörd", secure.ConvertToUnsecureString());
        }

        [Fact]
        public void EncryptedRoundTripHidesThePlainText()
        {
            // The encrypted form is Base64 text, as the Convert.FromBase64String calls below rely
            // on.
            string encrypted = "s3cret".ConvertToSecureString().ConvertToEncryptedString();
            Assert.DoesNotContain("s3cret", encrypted);
            Assert.Equal("s3cret", encrypted.ConvertToEncryptedSecureString().ConvertToUnsecureString());
            // Only this account may decrypt it; a value stored with machine scope before still reads.
            byte[] entropy = new byte[4];
            Assert.Throws<CryptographicException>(() => ProtectedData.Unprotect(Convert.FromBase64String(encrypted), entropy, DataProtectionScope.LocalMachine));
            // A Unicode string protected at machine scope and encoded to Base64 here must still be
            // read by ConvertToEncryptedSecureString, alongside values the library writes itself.
            string stored = Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes("old"), entropy, DataProtectionScope.LocalMachine));
            Assert.Equal("old", stored.ConvertToEncryptedSecureString().ConvertToUnsecureString());
        }

        [Fact]
        public void BadInputIsRefused()
        {
            // Null input throws ArgumentNullException in both directions rather than returning
            // null or an empty string.
            Assert.Throws<ArgumentNullException>(() => ((string)null).ConvertToSecureString());
            Assert.Throws<ArgumentNullException>(() => ((System.Security.SecureString)null).ConvertToUnsecureString());
            // Text that is not valid Base64 gives FormatException, so a damaged stored value shows
            // up as a format error.
            Assert.Throws<FormatException>(() => "not base64!".ConvertToEncryptedSecureString());
        }
    }

    public class ChangeReasonsTests
    {
        [Fact]
        public void EachHelperTestsItsOwnFlag()
        {
            // Three flags are combined with |; each helper must answer true for its own set bit
            // and false for the three unset flags checked here.
            var reason = ChangeReasons.FileCreate | ChangeReasons.RenameNewName | ChangeReasons.Close;
            Assert.True(reason.FileCreate());
            Assert.True(reason.RenameNewName());
            Assert.True(reason.Close());
            Assert.False(reason.FileDelete());
            Assert.False(reason.RenameOldName());
            Assert.False(reason.DataOverwrite());
        }

        [Fact]
        public void UnknownAnswersFalseToEveryHelper()
        {
            // Reflection picks up every public static method of ChangeReasonsExtension, so a new
            // helper is covered without changing this test. Each one must take a single
            // ChangeReasons and return bool, or Invoke or the cast fails, and helper.Name tells
            // which helper broke.
            foreach (var helper in typeof(ChangeReasonsExtension).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                Assert.False((bool)helper.Invoke(null, new object[] { ChangeReasons.Unknown }), helper.Name);
        }
    }
}
