/*
 * Describes one Swagger document: its name, its OpenAPI info and its display name, all set at
 * initialization.
 */
using Microsoft.OpenApi.Models;

namespace telmeRex.ServicePlatform.Extensions;

public sealed class SwaggerDocDescriptor
{
    public string Name { get; init; } = null!;

    public OpenApiInfo Info { get; init; } = null!;

    public string DisplayName { get; init; } = null!;
}
