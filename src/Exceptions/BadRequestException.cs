/*
 * Builds a validation error result from MVC model state. The message and code "400.0" are fixed,
 * and there is one entry per model-state key listing that key's error messages, which may be an
 * empty array.
 */
using telmeRex.ServicePlatform.Models;
using telmeRex.ServicePlatform.Models.Api;
using Microsoft.AspNetCore.Mvc;

namespace telmeRex.ServicePlatform.Exceptions;

public class BadRequestException : ApiResult<ErrorDetails>
{
    public BadRequestException(ActionContext context)
    {
        Message = "One or more validation errors occurred.";
        Code = "400.0";
        Details = new ErrorDetails
        {
            Errors = new Dictionary<string, string[]>()
        };

        foreach (var item in context.ModelState)
        {
            Details.Errors.Add(item.Key, item.Value.Errors.Select(e => e.ErrorMessage).ToArray());
        }
    }
}
