/*
 * Gives controllers result helpers that wrap the payload, message and extended code in a Result
 * and return an ObjectResult, which ActionResultFormatFilter then handles in its ObjectResult
 * branch. These overloads are declared in a derived class, so C# prefers them over
 * ControllerBase's same-named methods whenever they apply. Calls such as Ok(x) or NoContent()
 * therefore get the wrapped form.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using telmeRex.ServicePlatform.Models.Shared;

namespace telmeRex.ServicePlatform.Extensions;

public abstract class PlatformControllerBase : ControllerBase
{
    [NonAction]
    protected ObjectResult Ok(object? value, string? message = null, string? extendedCode = null)
    {
        return base.Ok(new Result(value, message, extendedCode));
    }

    [NonAction]
    protected ObjectResult NoContent(string? message = null, string? extendedCode = null)
    {
        // Unlike the framework's NoContent, this returns 204 with a Result body.
        return ExtendedErrorResult(StatusCodes.Status204NoContent, extendedCode, message);
    }

    [NonAction]
    protected ObjectResult BadRequest(object? value, string? message = null, string? extendedCode = null)
    {
        return base.BadRequest(new Result(value, message, extendedCode));
    }

    [NonAction]
    protected ObjectResult BadRequest(string? message = null, string? extendedCode = null)
    {
        return base.BadRequest(new Result(null, message, extendedCode));
    }

    [NonAction]
    protected ObjectResult Forbidden(string? message = null, string? extendedCode = null)
    {
        return ExtendedErrorResult(StatusCodes.Status403Forbidden, extendedCode, message);
    }

    [NonAction]
    protected ObjectResult NotFound(string? message = null, string? extendedCode = null)
    {
        return base.NotFound(new Result(null, message, extendedCode));
    }

    [NonAction]
    protected ObjectResult NotFound(object? value, string? message = null, string? extendedCode = null)
    {
        return base.NotFound(new Result(value, message, extendedCode));
    }

    [NonAction]
    private ObjectResult ExtendedErrorResult(int statusCode, string? extendedCode, string? message = null)
    {
        // Only these status-code results pass the status into Result; Ok, BadRequest and NotFound
        // leave it out.
        return StatusCode(statusCode, new Result(null, message, extendedCode, statusCode));
    }

}
