/*
 * An exception that carries an HTTP status code, which ErrorResponse.FromException turns into the
 * response status. Each constructor defaults the status to 500, and the first one reuses the
 * wrapped exception's message.
 */
using System;
using System.Net;

namespace mideDor
{
    public class ExchangeException : Exception
    {
        public HttpStatusCode statusCode { get; set; }

        public ExchangeException(Exception e, HttpStatusCode statusCode = HttpStatusCode.InternalServerError) : base(e.Message, e)
        {
            this.statusCode = statusCode;
        }

        public ExchangeException(String message, Exception e, HttpStatusCode statusCode = HttpStatusCode.InternalServerError) : base(message, e)
        {
            this.statusCode = statusCode;
        }

        public ExchangeException(String message, HttpStatusCode statusCode = HttpStatusCode.InternalServerError) : base(message)
        {
            this.statusCode = statusCode;
        }
    }
}
