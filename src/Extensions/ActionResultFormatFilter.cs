/*
 * Rewrites action results after the action runs so that API bodies share the ApiResult shape,
 * unless the endpoint carries SkipPlatformResultFiltersAttribute. A bare status code becomes an
 * ObjectResult with the same code and an ApiResult body, and an ObjectResult gets its value
 * wrapped in place.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using telmeRex.ServicePlatform.Models.Shared;

namespace telmeRex.ServicePlatform.Extensions;

/// <summary>
/// Стандартизирует форматирование результатов, сериализуемых в теле ответа для всех api
/// </summary>
public class ActionResultFormatFilter : ActionFilterAttribute
{
    public override void OnActionExecuted(ActionExecutedContext context)
    {
        if (context.ActionDescriptor.EndpointMetadata.Any(m => m is SkipPlatformResultFiltersAttribute))
        {
            base.OnActionExecuted(context);
            return;
        }

        switch (context.Result)
        {
            // Other result kinds, such as JsonResult or file results, match neither case and pass
            // through unchanged.
            case StatusCodeResult statusCodeResult:
                context.Result = new ObjectResult(context.ModelState)
                {
                    StatusCode = statusCodeResult.StatusCode,
                    Value = new ApiResult(statusCodeResult),
                };
                break;
            case ObjectResult objectResult:
            {
                // A value that is already an ApiResult is kept as is, so it is never wrapped
                // twice.
                if (objectResult.Value is not ApiResult)
                    objectResult.Value = new ApiResult(objectResult);

                break;
            }
        }

        base.OnActionExecuted(context);
    }
}
