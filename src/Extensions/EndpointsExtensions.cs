/*
 * Registers build metadata, read from the entry assembly's AssemblyMetadataAttribute entries, as a
 * singleton and serves it on GET /status. MapStatusEndpoint resolves that singleton, so
 * AddStatusMetadata must be called on the service collection first.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using telmeRex.ServicePlatform.Models.Shared;

namespace telmeRex.ServicePlatform.Extensions;

public static class EndpointsExtensions
{
    public static void AddStatusMetadata(this IServiceCollection services)
    {
        services.AddSingleton(c =>
        {
            // ToDictionary throws if two attributes share a key, and each of the four keys that is
            // absent yields the text Unknown.
            var attributes = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyMetadataAttribute>()
                                 .ToDictionary(a => a.Key, a => a.Value)
                             ?? new Dictionary<string, string>();

            return new StatusMetadata
            {
                GitBranchName = attributes.GetValueOrDefault("GitBranchName", "Unknown"),
                GitCommitHash = attributes.GetValueOrDefault("GitCommitHash", "Unknown"),
                GitVersion = attributes.GetValueOrDefault("GitVersion", "Unknown"),
                PipelineId = attributes.GetValueOrDefault("PipelineId", "Unknown"),
            };
        });
    }
    /// <summary>
    /// Предоставляет возможность посмотреть, какая версия кода развернута в микросервисе
    /// </summary>
    public static void MapStatusEndpoint(this WebApplication app)
    {
        // Resolved once when routes are mapped, so every request returns this same object.
        var metadata = app.Services.GetRequiredService<StatusMetadata>();
        app.MapGet("/status", () => metadata);
    }
}
