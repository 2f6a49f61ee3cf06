/*
 * Carries runtime switches: whether authentication is on, and which Swagger UI endpoints to list,
 * with none by default.
 */
namespace telmeRex.ServicePlatform.Extensions;

internal sealed class PlatformRuntimeFeatures
{
    public bool AuthenticationEnabled { get; init; }

    public IReadOnlyList<SwaggerUiEndpoint> SwaggerEndpoints { get; init; } = Array.Empty<SwaggerUiEndpoint>();
}

internal sealed record SwaggerUiEndpoint(string Url, string DisplayName);
