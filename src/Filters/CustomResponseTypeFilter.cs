/*
 * A Swashbuckle operation filter that fills an action's OpenAPI response list from its
 * TelmeRexResponseTypeAttribute and TelmeRexDefaultResponsesAttribute attributes. Custom codes are
 * applied first and overwrite any entry already present for the same code. The default 401, 403
 * and 500 entries are added afterwards and never replace a code that is already there, so a custom
 * 401 takes precedence over the default one. All schemas are generated into the shared schema
 * repository.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using telmeRex.ServicePlatform.Models.Shared;
using telmeRex.ServicePlatform.Attributes;

namespace telmeRex.ServicePlatform.Filters;

public class CustomResponseTypeFilter : IOperationFilter
{
    /// <summary>
    /// Adds responses from TelmeRexResponseTypeAttribute, then fills 401/403/500 defaults only
    /// where a code is still missing.
    /// </summary>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Добавляем кастомные коды ответов
        foreach (
            TelmeRexResponseTypeAttribute? attribute in
                context.MethodInfo.GetCustomAttributes(typeof(TelmeRexResponseTypeAttribute), inherit: true)
        )
        {
            // Each attribute yields one response, so a later attribute with the same CustomCode
            // replaces an earlier one.
            var response = new OpenApiResponse { Description = attribute.Description };

            // Without a ResponseType, the response carries a description and no content.
            if (attribute.ResponseType != null)
            {
                var schema = context.SchemaGenerator.GenerateSchema(
                    attribute.ResponseType,
                    context.SchemaRepository
                );

                response.Content.Add("application/json", new OpenApiMediaType { Schema = schema });
            }
            operation.Responses[attribute.CustomCode] = response;
        }

        // Добавляем типичные/дефолтные схемы ответов (если есть)
        var defaults = context.MethodInfo
            .GetCustomAttributes(typeof(TelmeRexDefaultResponsesAttribute), inherit: true)
            .Cast<TelmeRexDefaultResponsesAttribute>()
            .FirstOrDefault();

        // Only the first defaults attribute found is used.
        if (defaults is not null)
        {
            // ApiResult is the fallback model. One schema is generated here and shared by all
            // three default codes.
            var defaultModel = defaults.ResponseType ?? typeof(ApiResult);
            var defaultSchema = context.SchemaGenerator.GenerateSchema(defaultModel, context.SchemaRepository);

            CheckResponseAndAdd(defaults.Include401, PlatformConstants.ErrorCodes.Unauthorized, "Authorization error.", operation, defaultSchema);
            CheckResponseAndAdd(defaults.Include403, PlatformConstants.ErrorCodes.Forbidden, "Access to resource is forbidden.", operation, defaultSchema);
            CheckResponseAndAdd(defaults.Include500, PlatformConstants.ErrorCodes.InternalServerError, "Internal server error.", operation, defaultSchema);
        }

    }

    private void CheckResponseAndAdd(
        bool includeFlag, string code, string description, OpenApiOperation operation, OpenApiSchema schema)
    {
        // The ContainsKey check keeps a code already set by a custom attribute from being
        // overwritten.
        if (includeFlag && !operation.Responses.ContainsKey(code))
        {
            operation.Responses[code] = new OpenApiResponse
            {
                Description = description,
                Content = new Dictionary<string, OpenApiMediaType>
                {
                    ["application/json"] = new OpenApiMediaType { Schema = schema }
                }
            };
        }
    }
}
