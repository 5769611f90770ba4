/*
 * Defines one exception type per transport failure, each stamped with an HResult that MAKE_HRESULT
 * builds from its ErrorCodes value, and converts other exceptions into these types.
 * ToTransportException walks to the innermost exception and dispatches first by type
 * (WebException, SocketException, UriFormatException). Otherwise it dispatches by the facility in
 * that exception's HResult to FromWin32Error, FromURTError or FromHttpStatus. Each mapper either
 * wraps the source in the matching transport exception, keeping the source as InnerException, or
 * returns the source unchanged when no case matches. Callers therefore receive either a transport
 * exception or the innermost original exception, never an outer wrapper.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace WDTransport.Extensions
{
    /// <summary>
    /// Raised for Win32 ERROR_BAD_NETPATH and ERROR_DEV_NOT_EXIST; its HResult is MAKE_HRESULT(1,
    /// 0x200, 1) = 0x82000001.
    /// </summary>
    public class DeviceNotFoundException : Exception
    {
        public DeviceNotFoundException()
            : base("Device Not Found")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.DeviceNotFound);
        }
        /// <summary>
        /// Takes e's message and keeps e as InnerException; every wrapping constructor in this file
        /// follows this pattern, which is how ToTransportException preserves the source failure.
        /// </summary>
        public DeviceNotFoundException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.DeviceNotFound);
        }
    }

    /// <summary>
    /// Raised for HTTP 404, for the Win32 file-not-found and path-not-found codes, and for
    /// COR_E_FILELOAD; HResult 0x82000002.
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException()
            : base("Not Found")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.NotFound);
        }
        public NotFoundException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.NotFound);
        }
    }

    /// <summary>
    /// Raised for HTTP 507, for both Win32 disk-full codes and for COR_E_INSUFFICIENTMEMORY;
    /// HResult 0x82000003.
    /// </summary>
    public class DeviceFullException : Exception
    {
        public DeviceFullException()
            : base("Device Full")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.DeviceFull);
        }
        public DeviceFullException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.DeviceFull);
        }
    }

    /// <summary>
    /// Raised for HTTP 305 and 502, for web name-resolution, connect, pipeline and secure-channel
    /// failures, and for four WinHttp connection codes; HResult 0x82000004.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException()
            : base("No Connection")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.NoConnection);
        }
        public ConnectionException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.NoConnection);
        }
    }
    /// <summary>
    /// Raised only for Win32 ERROR_ACCESS_DENIED by the mapping below; HResult 0x82000005.
    /// </summary>
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
            : base("Access Denied")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.AccessDenied);
        }

        public AccessDeniedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.AccessDenied);
        }
    }
    /// <summary>
    /// Raised for HTTP 401, for Win32 ERROR_LOGIN_WKSTA_RESTRICTION and for the WinHttp login
    /// failure; HResult 0x82000010, because InvalidUser is the sixteenth ErrorCodes value.
    /// </summary>
    public class InvalidUserException : Exception
    {
        public InvalidUserException()
            : base("Invalid User")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.InvalidUser);
        }

        public InvalidUserException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.InvalidUser);
        }
    }
    /// <summary>
    /// No case in ToTransportException produces this type; its HResult is 0x82000011, from
    /// ErrorCodes value 17.
    /// </summary>
    public class ShareDeletedException : Exception
    {
        public ShareDeletedException()
            : base("Share Deleted")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.ShareDeleted);
        }

        public ShareDeletedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.ShareDeleted);
        }
    }
    /// <summary>
    /// Also not produced by the mapping; its HResult is 0x82000012, from ErrorCodes value 18.
    /// </summary>
    public class RootFolderDeletedException : Exception
    {
        public RootFolderDeletedException()
            : base("Root Folder Deleted")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.RootFolderDeleted);
        }

        public RootFolderDeletedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.RootFolderDeleted);
        }
    }
    /// <summary>
    /// Not produced by the mapping either; its HResult is 0x82000006.
    /// </summary>
    public class OfflineException : Exception
    {
        public OfflineException()
            : base("Offline")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.Offline);
        }
        public OfflineException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.Offline);
        }
    }
    /// <summary>
    /// Raised for Win32 sharing and lock violations; HResult 0x82000007.
    /// </summary>
    public class FileInUseException : Exception
    {
        public FileInUseException()
            : base("File in Use")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.FileInUse);
        }
        public FileInUseException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.FileInUse);
        }
    }
    /// <summary>
    /// Raised for HTTP 416 (requested range not satisfiable); HResult 0x82000008.
    /// </summary>
    public class OutOfRangeException : Exception
    {
        public OutOfRangeException()
            : base("Out of Range")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.OutOfRange);
        }
        public OutOfRangeException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.OutOfRange);
        }
    }
    /// <summary>
    /// Code inside WDTransport.Extensions that writes TimeoutException unqualified gets this class,
    /// not System.TimeoutException. It is raised for HTTP 408 and 504, WebExceptionStatus.Timeout,
    /// the WinHttp timeout code and COR_E_TIMEOUT; HResult 0x82000009.
    /// </summary>
    public class TimeoutException : Exception
    {
        public TimeoutException()
            : base("Request timed out")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.Timeout);
        }
        public TimeoutException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.Timeout);
        }
    }

    /// <summary>
    /// Raised for HTTP 400, for UriFormatException and for COR_E_NOTSUPPORTED; HResult 0x8200000A.
    /// </summary>
    public class BadRequestException : Exception
    {
        public BadRequestException()
            : base("Bad Request")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.BadRequest);
        }
        public BadRequestException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.BadRequest);
        }
    }

    /// <summary>
    /// Raised for HTTP 405 and for COR_E_METHODACCESS; HResult 0x8200000B.
    /// </summary>
    public class MethodNotAllowedException : Exception
    {
        public MethodNotAllowedException()
            : base("Method not allowed")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.MethodNotAllowed);
        }
        public MethodNotAllowedException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.MethodNotAllowed);
        }
    }

    /// <summary>
    /// Raised for HTTP 500 and for the WinHttp internal-error code; HResult 0x8200000C.
    /// </summary>
    public class InternalServerErrorException : Exception
    {
        public InternalServerErrorException()
            : base("Internal server error")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.InternalServerError);
        }
        public InternalServerErrorException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.InternalServerError);
        }
    }
    /// <summary>
    /// Raised for HTTP 403 and for COR_E_HOSTPROTECTION; HResult 0x8200000D.
    /// </summary>
    public class ForbiddenException : Exception
    {
        public ForbiddenException()
            : base("Forbidden")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.Forbidden);
        }
        public ForbiddenException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.Forbidden);
        }
    }
    /// <summary>
    /// Raised for COR_E_ARGUMENTOUTOFRANGE and COR_E_FORMAT; HResult 0x8200000E.
    /// </summary>
    public class InvalidArgumentException : Exception
    {
        public InvalidArgumentException()
            : base("Invalid argument")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.InvalidArgument);
        }
        public InvalidArgumentException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.InvalidArgument);
        }
    }
    /// <summary>
    /// Raised for Win32 ERROR_JOURNAL_ENTRY_DELETED; HResult 0x8200000F. Its default message
    /// repeats the text given for that code below rather than a short label.
    /// </summary>
    public class JournalEntryNotFoundException : Exception
    {
        public JournalEntryNotFoundException()
            : base("The journal entry has been deleted from the journal.")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.JournalEntryDeleted);
        }
        public JournalEntryNotFoundException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_TRANSPORT, (int)TransportExceptionExtension.ErrorCodes.JournalEntryDeleted);
        }
    }

    /// <summary>
    /// Uses facility 4 instead of 0x200, so its HResult is MAKE_HRESULT(1, 4, 19) = 0x80040013;
    /// nothing in the mapping produces it.
    /// </summary>
    public class MaximumFileSizeExceededException : Exception
    {
        public MaximumFileSizeExceededException()
            : base("The maximum file size has been exceeded.")
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_GENERIC, (int)TransportExceptionExtension.ErrorCodes.MaximumFileSizeExceeded);
        }
        public MaximumFileSizeExceededException(Exception e)
            : base(e.Message, e)
        {
            HResult = TransportExceptionExtension.MAKE_HRESULT(1, TransportExceptionExtension.FACILITY_GENERIC, (int)TransportExceptionExtension.ErrorCodes.MaximumFileSizeExceeded);
        }
    }

    public static class TransportExceptionExtension
    {
        /// <summary>
        /// Values count up from 1 in declaration order, and each becomes the low bits of an
        /// exception's HResult. Inserting or reordering a member therefore renumbers every later
        /// code; for example, InvalidUser is currently 16 = 0x10.
        /// </summary>
        public enum ErrorCodes : uint
        {
            DeviceNotFound = 1,
            NotFound,
            DeviceFull,
            NoConnection,
            AccessDenied,
            Offline,
            FileInUse,
            OutOfRange,
            Timeout,
            BadRequest,
            MethodNotAllowed,
            InternalServerError,
            Forbidden,
            InvalidArgument,
            JournalEntryDeleted,
            InvalidUser,
            ShareDeleted,
            RootFolderDeleted,
            MaximumFileSizeExceeded
        }

        /// <summary>
        /// SEVERITY_ERROR is the value passed as sev; shifted to bit 31, it makes the resulting int
        /// negative, which is why every HResult stamped here starts with 0x8.
        /// </summary>
        public const int SEVERITY_SUCCESS = 0;
        public const int SEVERITY_ERROR = 1;

        /// <summary>
        /// FACILITY_WIN32, FACILITY_URT and FACILITY_HTTP are the values ToTransportException
        /// dispatches on. FACILITY_TRANSPORT and FACILITY_GENERIC match none of them, so an
        /// exception stamped with either is never remapped by its own HResult.
        /// </summary>
        public const int FACILITY_GENERIC = 4;
        public const int FACILITY_WIN32 = 7;
        public const int FACILITY_HTTP = 25;
        public const int FACILITY_URT = 19;
        public const int FACILITY_TRANSPORT = 0x200;

        /// <summary>
        /// Places severity in bit 31, facility from bit 16 and the code in the low bits, then
        /// reinterprets the result as an int. Example: sev 1, fac 0x200, code 3 gives 0x80000000 |
        /// 0x02000000 | 0x3 = 0x82000003. The inputs are not masked, so fac must stay below 0x8000
        /// and code below 0x10000, or they overlap the neighbouring fields.
        /// </summary>
        public static int MAKE_HRESULT(uint sev, uint fac, uint code)
        {
            return (int)((sev << 31) | (fac << 16) | code);
        }

        #region [Win32 Error Codes (CSIDL_Windows\System32\netmsg.dll)]

        // http://msdn.microsoft.com/en-us/library/cc231199%28PROT.10%29.aspx
        private const int ERROR_FILE_NOT_FOUND = 0x00000002; // The system cannot file the file specified
        private const int ERROR_PATH_NOT_FOUND = 0x00000003; // The system cannot find the path specified
        private const int ERROR_ACCESS_DENIED = 0x00000005; // Access denied
        private const int ERROR_INVALID_HANDLE = 0x00000006; // The handle is invalid
        private const int ERROR_SHARING_VIOLATION = 0x00000020; // The process cannot access the file because it is being used by another process
        private const int ERROR_LOCK_VIOLATION = 0x00000021; // The process cannot access the file because another process has locked a portion of the file
        private const int ERROR_HANDLE_DISK_FULL = 0x00000027; // The disk is full
        private const int ERROR_BAD_NETPATH = 0x00000035; // The network path was not found
        private const int ERROR_DEV_NOT_EXIST = 0x00000037; // The specified network resource or device is no longer available
        private const int ERROR_DISK_FULL = 0x00000070; // There is not enough space on the disk
        private const int ERROR_BAD_PATHNAME = 0x000000A1; // The specified path is invalid
        private const int ERROR_ALREADY_EXISTS = 0x000000B7; // Cannot create a file when that file already exists
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 0x000004C3; // Multiple connections to a server or shared resource by the same user, using more than one user name, is not allowed
        private const int ERROR_REMOTE_SESSION_LIMIT_EXCEEDED = 0x000004C4; // An attempt was made to establish a session to a network server, but there are already too many sessions to that server
        private const int ERROR_NO_NETWORK = 0x000004C6; //  The network location cannot be reached
        private const int ERROR_CONNECTION_REFUSED = 0x000004C9; // The server refused the client connection
        private const int ERROR_LOGIN_WKSTA_RESTRICTION = 0x000004F0; // Logon failure: user not allowed to log on to this computer
        private const int ERROR_JOURNAL_ENTRY_DELETED = 0x0000049D; // The journal entry has been deleted from the journal
        #endregion

        #region [Win Http Error Codes]
        /// <summary>
        /// These WinHttp codes are checked in FromWin32Error's inner switch, so they apply to
        /// HResults with facility 7; for example, 0x80072EE2 yields code 0x2EE2 and a
        /// TimeoutException.
        /// </summary>
        private const int ERROR_WINHTTP_TIMEOUT = 0x00002EE2; // The operation timed out
        private const int ERROR_WINHTTP_INTERNAL_ERROR = 0x00002EE4; // An internal error has occurred
        private const int ERROR_WINHTTP_INVALID_URL = 0x00002EE5; // The URL is invalid
        private const int ERROR_WINHTTP_UNRECOGNIZED_SCHEME = 0x00002EE6; // The URL does not contain a recognized scheme name
        private const int ERROR_WINHTTP_NAME_NOT_RESOLVED = 0x00002EE7; // The server name or proxy server name in the URL cannot be resolved
        private const int ERROR_WINHTTP_LOGIN_FAILURE = 0x00002EEF; // The login attempt failed
        private const int ERROR_WINHTTP_CANNOT_CONNECT = 0x00002EFD; // The attempt to connect to the server failed
        private const int ERROR_WINHTTP_CONNECTION_ERROR = 0x00002EFE; // The connection with the server has been reset or terminated, or an incompatible Secure Sockets Layer (SSL) protocol was encountered

        #endregion

        #region [.NET]

        /// <summary>
        /// Only the low 16 bits of these CLR HResults are stored, to match hr &amp; 0xffff under
        /// facility 19. For example, 0x80131505 splits into facility 0x13 and code 0x1505, which is
        /// COR_E_TIMEOUT.
        /// </summary>
        private const int COR_E_ARGUMENTOUTOFRANGE = 0x1502;

        private const int COR_E_TIMEOUT = 0x1505;

        private const int COR_E_INVALIDOPERATION = 0x1509;

        private const int COR_E_METHODACCESS = 0x1510;

        private const int COR_E_NOTSUPPORTED = 0x1515;

        private const int COR_E_FORMAT = 0x1537;

        private const int COR_E_INSUFFICIENTMEMORY = 0x153d;

        private const int COR_E_FILELOAD = 0x1621;

        private const int COR_E_HOSTPROTECTION = 0x1640;

        #endregion

        /// <summary>
        /// Returns the socket exception itself, so socket failures reach the caller unconverted.
        /// </summary>
        private static Exception FromSocketException(this SocketException e)
        {
            return e;
        }

        /// <summary>
        /// Wraps e in the transport exception that matches statusCode. Any status without a case,
        /// including every 2xx code and every 3xx code except 305, returns e itself, unwrapped.
        /// </summary>
        private static Exception FromHttpStatus(this Exception e, HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                // Possible Login Error from a session
                case HttpStatusCode.Unauthorized:
                    return new InvalidUserException(e);

                case HttpStatusCode.NotFound:
                    return new NotFoundException(e);

                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    return new OutOfRangeException(e);

                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.GatewayTimeout:
                    return new TimeoutException(e);

                case HttpStatusCode.UseProxy:
                case HttpStatusCode.BadGateway:
                    return new ConnectionException(e);

                case HttpStatusCode.BadRequest:
                    return new BadRequestException(e);

                case HttpStatusCode.Forbidden:
                    return new ForbiddenException(e);

                case HttpStatusCode.InternalServerError:
                    return new InternalServerErrorException(e);

                case HttpStatusCode.MethodNotAllowed:
                    return new MethodNotAllowedException(e);

                // Status 507 is matched by its number through a cast rather than by a named
                // member.
                case (HttpStatusCode)507: // HttpStatusCode.InsufficientStorage:
                    return new DeviceFullException(e);

                default:
                    return e;
            }
        }

        private static Exception FromWebStatus(this WebException e)
        {
            // An attached HttpWebResponse takes precedence: its status code decides the result
            // even when e.Status names a different failure.
            var response = e.Response as HttpWebResponse;
            if (response != null)
                return FromHttpStatus(e, response.StatusCode);

            // Without a response, only the four connection-level statuses below become
            // ConnectionException, and only Timeout becomes TimeoutException. SendFailure,
            // ReceiveFailure and every other status return e unchanged.
            switch (e.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return new ConnectionException(e);

                // It is unlikely that this would be service's fault
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ReceiveFailure:
                default:
                    switch (e.Status)
                    {
                        // Generic Client or Server Errors
                        case WebExceptionStatus.Timeout:
                            return new TimeoutException(e);

                        default:
                            return e;
                    }
            }
        }

        /// <summary>
        /// sCode is the low 16 bits of a facility-7 HResult. The outer switch covers the Win32
        /// file, network, login and journal codes; its default branch tries the WinHttp codes,
        /// which arrive under the same facility.
        /// </summary>
        private static Exception FromWin32Error(this Exception e, int sCode)
        {
            switch (sCode)
            {
                // IO
                case ERROR_FILE_NOT_FOUND:
                case ERROR_PATH_NOT_FOUND:
                    return new NotFoundException(e);
                case ERROR_ACCESS_DENIED:
                    return new AccessDeniedException(e);
                case ERROR_SHARING_VIOLATION:
                case ERROR_LOCK_VIOLATION:
                    return new FileInUseException(e);
                case ERROR_HANDLE_DISK_FULL:
                case ERROR_DISK_FULL:
                    return new DeviceFullException(e);

                // Network Unavailable
                case ERROR_BAD_NETPATH:
                case ERROR_DEV_NOT_EXIST:
                    return new DeviceNotFoundException(e);

                // User Login Failure Related
                case ERROR_LOGIN_WKSTA_RESTRICTION:
                    return new InvalidUserException(e);

                // Journal Errors
                case ERROR_JOURNAL_ENTRY_DELETED:
                    return new JournalEntryNotFoundException(e);
                default:
                    switch (sCode)
                    {
                        /*** Win Http Errors */
                        case ERROR_WINHTTP_TIMEOUT:
                            return new TimeoutException(e);
                        case ERROR_WINHTTP_CANNOT_CONNECT:
                        case ERROR_WINHTTP_CONNECTION_ERROR:
                        case ERROR_WINHTTP_NAME_NOT_RESOLVED:
                        case ERROR_WINHTTP_UNRECOGNIZED_SCHEME:
                            return new ConnectionException(e);
                        case ERROR_WINHTTP_INTERNAL_ERROR:
                            return new InternalServerErrorException(e);
                        case ERROR_WINHTTP_LOGIN_FAILURE:
                            return new InvalidUserException(e);

                        // ERROR_WINHTTP_INVALID_URL has no body of its own and falls into default,
                        // so it returns e unchanged like any unlisted code.
                        case ERROR_WINHTTP_INVALID_URL:

                        default:
                            return e;
                    }
            }
        }

        /// <summary>
        /// sCode is the low 16 bits of a facility-19 HResult; an unlisted code, such as
        /// COR_E_INVALIDOPERATION, returns e unchanged.
        /// </summary>
        private static Exception FromURTError(this Exception e, int sCode)
        {
            switch (sCode)
            {
                case COR_E_TIMEOUT:
                    return new TimeoutException(e);
                case COR_E_ARGUMENTOUTOFRANGE:
                case COR_E_FORMAT:
                    return new InvalidArgumentException(e);
                case COR_E_FILELOAD:
                    return new NotFoundException(e);
                case COR_E_HOSTPROTECTION:
                    return new ForbiddenException(e);
                case COR_E_INSUFFICIENTMEMORY:
                    return new DeviceFullException(e);
                case COR_E_METHODACCESS:
                    return new MethodNotAllowedException(e);
                case COR_E_NOTSUPPORTED:
                    return new BadRequestException(e);
                default:
                    return e;
            }
        }

        /// <summary>
        /// Converts ex by examining only its innermost exception, ignoring the type and message of
        /// any outer layers. When no rule matches, the innermost exception itself is returned, not
        /// ex.
        /// </summary>
        public static Exception ToTransportException(this Exception ex)
        {
            Exception baseException = ex;
            Exception innerException = baseException.InnerException;
            // Follows InnerException to the end of the chain, so a transport exception built by
            // one of the wrapping constructors is remapped from its original cause.
            while (innerException != null)
            {
                baseException = innerException;
                innerException = baseException.InnerException;
            }

            // Extract Exception by Type
            if (baseException is WebException)
            {
                return ((WebException)baseException).FromWebStatus();
            }
            if (baseException is SocketException)
            {
                return ((SocketException)baseException).FromSocketException();
            }
            if (baseException.InnerException != null && baseException.InnerException is SocketException)
            {
                return ((SocketException)baseException.InnerException).FromSocketException();
            }
            // A malformed URI is treated as HTTP 400 and becomes a BadRequestException that wraps
            // the UriFormatException.
            if (baseException is System.UriFormatException)
            {
                return baseException.FromHttpStatus(HttpStatusCode.BadRequest);
            }

            // Extract Error Codes from specific facilities
            int hr = Marshal.GetHRForException(baseException);
            // The right shift of a negative hr keeps the sign bits, so the 0x1fff mask is needed
            // to isolate the 13-bit facility. For 0x80070005 this gives facility 7, the code mask
            // gives 5, and the result is an AccessDeniedException.
            int facility = (hr >> 16) & 0x1fff;
            int errorCode = hr & 0xffff;
            switch (facility)
            {
                case FACILITY_WIN32:
                    return baseException.FromWin32Error(errorCode);
                case FACILITY_URT:
                    return baseException.FromURTError(errorCode);
            }
            // HTTP-facility HResults carry the status code in their low bits; for example,
            // 0x80190194 gives facility 25 and code 404, which FromHttpStatus turns into a
            // NotFoundException.
            if (facility == FACILITY_HTTP)
                return baseException.FromHttpStatus((HttpStatusCode)errorCode);

            // Any other facility, including FACILITY_TRANSPORT and FACILITY_GENERIC, returns the
            // innermost exception as it is.
            return baseException;
        }
    }
}
