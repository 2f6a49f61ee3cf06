/*
 * Wraps each response body from these controller helpers in a Result envelope that carries an
 * optional message and extended code. The 200, 400 and 404 helpers hand the envelope to
 * ControllerBase's matching result methods. The 204 and 403 helpers go through a private helper
 * that sets the status directly. NonAction stops routing from exposing these helpers as endpoints.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using telmeRex.ServicePlatform.Models.Shared;

#pragma warning disable CS1591
namespace Microsoft.AspNetCore.Mvc;
public abstract class PlatformControllerBase : ControllerBase
{
    [NonAction]
    protected ObjectResult Ok(object? value, string? message = default, string? extendedCode = default) =>
        base.Ok(new Result(value, message, extendedCode));

    /// <summary>
    /// Unlike the base NoContent, this returns an ObjectResult with status 204 and a Result body.
    /// </summary>
    [NonAction]
    protected ObjectResult NoContent(string? message = default, string? extendedCode = default) =>
        ExtendedErrorResult(StatusCodes.Status204NoContent, extendedCode, message);

    [NonAction]
    protected ObjectResult BadRequest(object? value, string? message = default, string? extendedCode = default) =>
        base.BadRequest(new Result(value, message, extendedCode));

    /// <summary>
    /// A lone string argument binds here rather than to the object overload, so BadRequest("x")
    /// sets the message, not the value.
    /// </summary>
    [NonAction]
    protected ObjectResult BadRequest(string? message = default, string? extendedCode = default) =>
        base.BadRequest(new Result(message: message, extendedCode: extendedCode));

    [NonAction]
    protected ObjectResult Forbidden(string? message = default, string? extendedCode = default) =>
        ExtendedErrorResult(StatusCodes.Status403Forbidden, extendedCode, message);

    /// <summary>
    /// As with BadRequest, NotFound("x") picks this message overload.
    /// </summary>
    [NonAction]
    protected ObjectResult NotFound(string? message = default, string? extendedCode = default) =>
        base.NotFound(new Result(message: message, extendedCode: extendedCode));
    [NonAction]
    protected ObjectResult NotFound(object? value, string? message = default, string? extendedCode = default) =>
        base.NotFound(new Result(value, message: message, extendedCode: extendedCode));

    /// <summary>
    /// The status code is also stored in the envelope, so the body reports 204 or 403 alongside the
    /// HTTP status.
    /// </summary>
    [NonAction]
    private ObjectResult ExtendedErrorResult(int statusCode, string? extendedCode, string? message = default) => 
        StatusCode(statusCode, new Result(message: message, extendedCode: extendedCode, statusCode: statusCode));
}
