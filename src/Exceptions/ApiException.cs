/*
 * An exception that pairs an HTTP status code with the message and an optional extended error
 * code. The status defaults to 500 Internal Server Error.
 */
using System.Net;
using telmeRex.ServicePlatform.Exceptions.Handler;

namespace telmeRex.ServicePlatform.Exceptions;

public class ApiException : ExtendedException
{
    public HttpStatusCode ApiCode { get; }

    public ApiException(string message, string? extendedErrorCode = null, HttpStatusCode apiCode = HttpStatusCode.InternalServerError)
        : base(message, extendedErrorCode)
    {
        ApiCode = apiCode;
    }
}
