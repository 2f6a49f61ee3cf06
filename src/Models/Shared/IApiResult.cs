/*
 * Contract for API results: a code, a message and a details payload, convertible to an MVC
 * ObjectResult, with the HTTP status, an extended code and typed content exposed as methods.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace telmeRex.ServicePlatform.Models.Shared
{
    /// <summary>
    /// Implement this in all ApiResult classes
    /// </summary>
    public interface IApiResult
    {
        public string Code { get; }
        public string Message { get; set; }
        public object Details { get; }

        public ObjectResult ToObjectResult();

        public TReturnType Content<TReturnType>();
        public HttpStatusCode StatusCode();
        public string ExtendedCode();
    }
}
