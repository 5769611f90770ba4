using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using WDTransport.Factories;
using WDTransport.Helpers;
using WDTransport.OAuth1;

namespace WDHttpHelper
{
    /// <summary>
    /// Sends the requests of a REST transport, signed with the session's OAuth tokens. A status
    /// named in ignoreCodes makes the call return null; any other failure is rethrown as it came.
    /// </summary>
    public class TransportHttpHelper
    {
        private static readonly Regex AbstractRoot = new Regex(@"^\w+:[^\\/]*[\\/]");

        private readonly string _rootFolder;

        public TransportHttpHelper(KeyValueConfigurationCollection settings, string rootFolder)
        {
            _rootFolder = rootFolder;
        }

        /// <summary>
        /// Backslashed service paths: a transport path loses its abstract root ("dropbox:id\dropbox\a"
        /// gives "\dropbox\a"); a relative path stays relative, less a leading root folder
        /// ("dropbox\a\b" gives "a\b", as the journal hands it to the root folder).
        /// </summary>
        public string ConvertPath(string basePath, string path)
        {
            path = path.Replace('/', '\\');
            Match root = AbstractRoot.Match(path);
            if (root.Success)
                return "\\" + path.Substring(root.Length);
            return path.StartsWith(_rootFolder + "\\", StringComparison.OrdinalIgnoreCase) ? path.Substring(_rootFolder.Length + 1) : path;
        }

        /// <summary>
        /// The path below the root folder, with forward slashes: "\dropbox\a\b" gives "/a/b".
        /// </summary>
        public static string GetRelativePath(string rootFolder, string path)
        {
            string relative = path.Replace('\\', '/').TrimStart('/');
            if (relative.Equals(rootFolder, StringComparison.OrdinalIgnoreCase))
                return "/";
            if (relative.StartsWith(rootFolder + "/", StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring(rootFolder.Length + 1);
            return "/" + relative;
        }

        /// <summary>
        /// Escapes every segment of value and keeps its separators.
        /// </summary>
        public static string GetUriEscapeDataString(string value)
        {
            return string.Join("", Regex.Split(value, @"([\\/])").Select(part => part == "\\" || part == "/" ? part : Uri.EscapeDataString(part)));
        }

        public HttpWebRequest GetRequest(ISession session, Uri uri, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(((OAuthV1)session).GetSignedUrl(uri, method));
            request.Method = method;
            return request;
        }

        public string SendRequestGetResponseString(ISession session, Uri uri, string method, HttpStatusCode[] ignoreCodes)
        {
            return GetResponseString(SendRequest(session, uri, method), ignoreCodes);
        }

        public Stream SendRequestGetResponseStream(ISession session, Uri uri, string method, HttpStatusCode[] ignoreCodes)
        {
            try
            {
                return SendRequest(session, uri, method).GetResponse().GetResponseStream();
            }
            catch (WebException ex)
            {
                HandleException(ex, ignoreCodes);
                return null;
            }
        }

        public object SendRequestGetResponseObject(ISession session, Uri uri, string method, Type type, HttpStatusCode[] ignoreCodes)
        {
            using (Stream stream = SendRequestGetResponseStream(session, uri, method, ignoreCodes))
            {
                return stream == null ? null : new DataContractSerializer(type).ReadObject(stream);
            }
        }

        public object SendRequestGetResponseJsonObject(ISession session, Uri uri, string method, Type type, HttpStatusCode[] ignoreCodes)
        {
            return ReadJson(SendRequestGetResponseString(session, uri, method, ignoreCodes), type);
        }

        public object GetResponseJsonObject(HttpWebRequest request, Type type)
        {
            return ReadJson(GetResponseString(request, null), type);
        }

        public string GetResponseString(HttpWebRequest request, HttpStatusCode[] ignoreCodes)
        {
            try
            {
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                HandleException(ex, ignoreCodes);
                return null;
            }
        }

        /// <summary>
        /// Returns when ex is an HTTP answer whose status is ignored; rethrows it otherwise.
        /// </summary>
        public void HandleException(Exception ex, HttpStatusCode[] ignoreCodes)
        {
            var response = (ex as WebException)?.Response as HttpWebResponse;
            if (response != null && ignoreCodes != null && ignoreCodes.Contains(response.StatusCode))
                return;
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        /// <summary>
        /// A signed request with no body.
        /// </summary>
        private HttpWebRequest SendRequest(ISession session, Uri uri, string method)
        {
            HttpWebRequest request = GetRequest(session, uri, method);
            if (method != "GET")
                request.ContentLength = 0;
            return request;
        }

        private static object ReadJson(string json, Type type)
        {
            return string.IsNullOrEmpty(json) ? null : JsonHelper.Deserialize(json, type);
        }
    }
}
