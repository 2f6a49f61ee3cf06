/*
 * Turns an unhandled exception from an MVC action into a logged JSON ApiResult response, unless
 * the endpoint carries SkipPlatformResultFiltersAttribute, in which case the exception propagates.
 * Unknown exceptions give 500 with a generic message and an empty error code.
 * AccessDeniedException gives 403, and ApiException gives its own code and extended code. Both of
 * these report the innermost exception's message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Models.Shared;
using System.Net;

namespace telmeRex.ServicePlatform.Extensions;

public class ExceptionResultFilter : ExceptionFilterAttribute
{
    private readonly ILogger<ExceptionResultFilter> _logger;

    public ExceptionResultFilter(ILogger<ExceptionResultFilter> logger)
    {
        _logger = logger;
    }

    public override void OnException(ExceptionContext context)
    {
        if (context.ActionDescriptor.EndpointMetadata.Any(m => m is SkipPlatformResultFiltersAttribute))
        {
            base.OnException(context);
            return;
        }

        var response = context.HttpContext.Response;
        response.StatusCode = StatusCodes.Status500InternalServerError;

        var errorCode = string.Empty;
        var errorMessage = "Произошла непредвиденная ошибка. Попробуйте выполнить действие позже или обратитесь в поддержку";
        string? errors = null;

        // Checked before ApiException, so an exception that matches both is reported as 403.
        if (context.Exception is AccessDeniedException)
        {
            response.StatusCode = StatusCodes.Status403Forbidden;
            errorMessage = context.Exception.GetBaseException().Message;
        }
        else if (context.Exception is ApiException apiException)
        {
            errorMessage = context.Exception.GetBaseException().Message;
            response.StatusCode = (int)apiException.ApiCode;
            errorCode = apiException.ExtendedErrorCode;
        }

        // The log text is the status enum name; for example, 404 logs NotFound.
        _logger.LogError(context.Exception,
            response.StatusCode == StatusCodes.Status500InternalServerError ? "Internal Server Error" : ((HttpStatusCode)response.StatusCode).ToString());
        // JsonResult sets no status of its own, so the client receives the code written to
        // Response above.
        context.Result = new JsonResult(new ApiResult(errorMessage, errors, response.StatusCode, errorCode));
        // Clearing the exception marks it handled, so the JsonResult is executed instead of the
        // exception being rethrown.
        context.Exception = null;

        base.OnException(context);
    }
}
