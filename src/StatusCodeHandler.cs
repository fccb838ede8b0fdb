/*
 * Replaces responses with status 400 or above with an error response carrying the status code's
 * name, unless their content type starts with application/json.
 */
using Nancy;
using Nancy.ErrorHandling;

namespace mideDor
{


    public class StatusCodeHandler : IStatusCodeHandler
    {
        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            // JSON with a charset suffix is kept too.
            return ((int)statusCode >= 400) && (!context.Response.ContentType.StartsWith("application/json"));
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            // The enum name becomes the message, so NotFound yields "NotFound".
            context.Response = ErrorResponse.FromMessage(statusCode.ToString(), statusCode);
        }
    }
}
