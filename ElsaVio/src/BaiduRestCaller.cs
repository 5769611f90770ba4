/*
 * Wraps HTTP calls to the service's REST endpoints. A caller holds an API URL, an operation name,
 * query parameters, and optionally a byte range and a body; a Get, Put or Post method turns these
 * into an HttpWebRequest and sends it. Every send goes through GetResponseStream, which first
 * waits on the throttler if one was given and turns a WebException into a BaiduApiException. The
 * typed overloads read the reply as JSON into the given data contract type, while the untyped ones
 * return the raw stream or dispose it.
 */
#region

using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Web;

#endregion

namespace ElsaVio
{
    public class BaiduRestCaller
    {
        /// <summary>
        /// What goes before each service's host name: "https://" (the default) reaches the service;
        /// "http://127.0.0.1:8080/" a stand-in that serves each host under a folder of its name.
        /// </summary>
        public static string ServiceRoot { get; set; } = "https://";

        /// <summary>
        /// Each getter rebuilds its URL from ServiceRoot on every read, so a change to ServiceRoot
        /// affects callers created later. A caller that already exists keeps the ApiUrl string it
        /// was given.
        /// </summary>
        public static string OAuth2Url { get { return ServiceRoot + "openapi.baidu.com/oauth/2.0"; } }
        public static string UsersUrl { get { return ServiceRoot + "openapi.baidu.com/rest/2.0/passport/users"; } }
        public static string PcsApi2Url { get { return ServiceRoot + "pcs.baidu.com/rest/2.0/pcs"; } }
        public static string DownloadUrl { get { return ServiceRoot + "d.pcs.baidu.com/rest/2.0/pcs"; } }
        public static string UploadUrl { get { return ServiceRoot + "c.pcs.baidu.com/rest/2.0/pcs"; } }

        public BaiduRestCaller(Throttler throttler)
        {
            QueryParameters = new NameValueCollection();
            // Callers that need another endpoint replace ApiUrl afterwards, as InitRestCaller and
            // CreateRestCallerWithApiUrl do.
            ApiUrl = PcsApi2Url;
            Throttler = throttler;
        }

	    public string ApiUrl { get; set; }
        public string Operation { get; set; }
        public NameValueCollection QueryParameters { get; set; }
        /// <summary>
        /// Inclusive start and end byte offsets passed to AddRange; for example, (0, 1023) asks for
        /// the first 1024 bytes. Null requests the whole resource.
        /// </summary>
        public Tuple<long, long> Range { get; set; }
        public byte[] Body { get; set; }
        protected Throttler Throttler { get; set; }

        /// <summary>
        /// access_token is always set, but method is written only when methodValue is non-empty. An
        /// empty or null value therefore leaves any earlier method entry as it was.
        /// </summary>
        public void InitParameters(Session session, string methodValue)
        {
            QueryParameters["access_token"] = session.AccessToken;
            if (!string.IsNullOrEmpty(methodValue))
            {
                QueryParameters["method"] = methodValue;
            }
        }

        /// <summary>
        /// Returns the unparsed response body, and the caller must dispose it.
        /// </summary>
        public Stream GetRequest()
        {
            HttpWebRequest request = CreateRequest();
            return GetResponseStream(request);
        }

        public object GetRequest(Type returnType)
        {
            HttpWebRequest request = CreateRequest();
            return GetJsonResponse(request, returnType);
        }

        /// <summary>
        /// The reply body is thrown away, so only a failure, raised as BaiduApiException, reaches
        /// the caller.
        /// </summary>
        public void PutRequest()
        {
            HttpWebRequest request = CreatePutRequest();
            Stream stream = GetResponseStream(request);
	        stream.Dispose();
        }

        public object PutRequest(Type returnType)
        {
            HttpWebRequest request = CreatePutRequest();
            return GetJsonResponse(request, returnType);
        }

        public void PostRequest()
        {
            HttpWebRequest request = CreatePostRequest();
            Stream stream = GetResponseStream(request);
	        stream.Dispose();
        }

        public object PostRequest(Type returnType)
        {
            HttpWebRequest request = CreatePostRequest();
            return GetJsonResponse(request, returnType);
        }

        /// <summary>
        /// Sends the values as a form-encoded POST through WebClient, ignoring Body, Range and the
        /// throttler.
        /// </summary>
        public void UploadValues(NameValueCollection values)
        {
            string uriString = FormatUri();
            var uri = new Uri(uriString);

            try
            {
	            using (var webClient = new WebClient())
	            {
		            webClient.UploadValues(uri, values);
	            }
            }
            catch (WebException exception)
            {
                throw new BaiduApiException("Error upload values", exception);
            }
        }

        protected HttpWebRequest CreateRequest()
        {
            string uriString = FormatUri();
            HttpWebRequest request = WebRequest.Create(uriString) as HttpWebRequest;
            if (Range != null)
            {
                // A range is added only when one was set, turning the request into a partial GET.
                request.AddRange(Range.Item1, Range.Item2);
            }
            return request;
        }

        private string FormatUri()
        {
            string queryParameters = GetQueryParameters();
            // For example, ApiUrl ".../pcs", Operation "file" and parameters method=meta, path=/a
            // give ".../pcs/file?method=meta&path=%2fa". With no parameters the URL still ends in
            // "?".
            return string.Format("{0}/{1}?{2}", ApiUrl, Operation, queryParameters);
        }

        protected HttpWebRequest CreatePutRequest()
        {
            HttpWebRequest request = CreateRequest();
            request.Method = "PUT";
            request.ContentType = "";
            // The body is written while the request is being built, so Method and ContentType must
            // be set first; once the request stream is open, headers can no longer change.
            WriteBodyToRequestStream(request);
            return request;
        }

        protected HttpWebRequest CreatePostRequest()
        {
            HttpWebRequest request = CreateRequest();
            request.Method = "POST";
            request.Accept = "*/*";
            request.ContentType = "";
            WriteBodyToRequestStream(request);
            return request;
        }

        protected virtual void WriteBodyToRequestStream(HttpWebRequest request)
        {
            if (Body != null)
            {
                // ContentLength has to be set before GetRequestStream, because the headers are
                // fixed once the stream opens.
                request.ContentLength = Body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(Body, 0, Body.Length);
                }
            }
            else
            {
                // Said outright: Mono sends no length for an empty body, and servers refuse that.
                request.ContentLength = 0;
            }
        }

        protected virtual Stream GetResponseStream(HttpWebRequest request)
        {
            try
            {
				// The throttle wait happens just before the response is fetched; for PUT and POST
				// the body has already been written by then.
				if (Throttler != null)
					Throttler.CheckThrottle();

                WebResponse webResponse = request.GetResponse();
                // The WebResponse itself is not kept, and closing the returned stream also
                // releases the response.
                return webResponse.GetResponseStream();
            }
            catch (WebException exception)
            {
                throw new BaiduApiException("Error getting web response", exception);
            }
        }

        protected object GetJsonResponse(HttpWebRequest request, Type returnType)
        {
            // The response stream is disposed once deserialization finishes, whether it succeeds
            // or throws.
            using (Stream stream = GetResponseStream(request))
            {
                return DeserializeJsonData(stream, returnType);
            }
        }

        protected static object DeserializeJsonData(Stream stream, Type returnType)
        {
            // JSON keys are matched to properties through the DataMember names on the contract
            // type.
            var serializer = new DataContractJsonSerializer(returnType);
            return serializer.ReadObject(stream);
        }

        protected string GetParameters(NameValueCollection parameters)
        {
            // A key with several values yields one pair per value, so a=1 and a=2 become
            // "a=1&a=2". Only values are URL-encoded; keys are used as they are.
            var parameterList = from key in parameters.AllKeys
                                from value in parameters.GetValues(key)
                                select(key + "=" + HttpUtility.UrlEncode(value));
            string[] parameterListArray = parameterList.ToArray();
            return string.Join("&", parameterListArray);
        }

        protected string GetQueryParameters()
        {
            return GetParameters(QueryParameters);
        }
    }
}
