namespace ElsaVio
{
    using System;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    /// <summary>
    /// Exception for Baidu Api
    /// </summary>
    public class BaiduApiException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaiduApiException"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="webException">
        /// The web Exception.
        /// </param>
        public BaiduApiException(string message, WebException webException)
            : base(message, webException)
        {
            // With no response body, for example on a timeout, or a body that is not JSON, such as
            // a gateway's HTML page, Response stays null: Code is 0 and ErrorMessage the web
            // error's message.
            if (webException.Response != null)
            {
                using (var stream = webException.Response.GetResponseStream())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ErroredResponse));
                    // Expects a JSON body with error_code and error_msg; the "as" cast leaves
                    // Response null on another shape.
                    try
                    {
                        this.Response = serializer.ReadObject(stream) as ErroredResponse;
                    }
                    catch (SerializationException)
                    {
                        // Not JSON: Response stays null.
                    }
                }
            }
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public int Code
        {
            get 
            {
                // 0 if the service body was missing or did not deserialize.
                return Response == null ? 0 : Response.ErrorCode;
            }
        }

        /// <summary>
        /// Gets the error message message.
        /// </summary>
        public string ErrorMessage
        {
            get 
            { 
                return Response == null ? InnerException.Message : Response.ErrorMessage; 
            }
        }

        /// <summary>
        /// Gets or sets the Response.
        /// </summary>
        protected ErroredResponse Response { get; set; }

        /// <summary>
        /// Error Response 
        /// </summary>
        [DataContract]
        protected class ErroredResponse
        {
            /// <summary>
            /// Gets or sets the error code.
            /// </summary>
            [DataMember(Name = "error_code")]
            public int ErrorCode { get; set; }

            /// <summary>
            /// Gets or sets the error message.
            /// </summary>
            [DataMember(Name = "error_msg")]
            public string ErrorMessage { get; set; }
        }
    }
}
