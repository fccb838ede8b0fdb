/*
 * Builds JSON error responses. Both factories wrap a private Error object, which Json.NET
 * serializes as the body with the keys message, source and exception, and both set the HTTP
 * status. FromException takes the innermost exception and uses its status when it is an
 * ExchangeException, otherwise 500.
 */
using Nancy;
using Nancy.Responses;
using Nancy.Serialization.JsonNet;
using System;

namespace mideDor
{
    public class ErrorResponse : JsonResponse
    {
        private readonly Error error;

        /// <summary>
        /// The Error object is the serialized model, and the private field keeps it so the
        /// read-only properties below can expose it.
        /// </summary>
        private ErrorResponse(Error error, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
            : base(error, new JsonNetSerializer())
        {
            this.error = error;
            this.StatusCode = statusCode;
            this.ContentType = "application/json";
        }
        
        public static ErrorResponse FromMessage(string message, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        {
            return new ErrorResponse(new Error { message = message }, statusCode);
        }

        public static ErrorResponse FromException(Exception ex)
        {
            // Only when the innermost exception is itself an ExchangeException does its status
            // code apply. If an ExchangeException wraps another exception, the inner one is used
            // and the result is 500.
            ex = ex.GetBaseException();
            
            // The System.Net status is converted to Nancy's enum through its numeric value, so 404
            // stays 404.
            var statusCode = ex is ExchangeException ? (HttpStatusCode) ((ExchangeException) ex).statusCode : HttpStatusCode.InternalServerError;
            return new ErrorResponse(new Error { message = ex.Message, source = ex.Source, exception = ex.GetType().FullName }, statusCode);
        }

        public string message
        {
            get
            {
                return error.message;
            }
        }
        
        public string source
        {
            get
            {
                return error.source;
            }
        }
        
        public string exception
        {
            get
            {
                return error.exception;
            }
        }
        
        /// <summary>
        /// The lowercase property names become the JSON keys of the error body.
        /// </summary>
        private class Error
        {
            public string message { get; set; }
            public string source { get; set; }
            
            public string exception { get; set; }
        }
    }
}
