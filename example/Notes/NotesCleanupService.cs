/*
 * Binds KeepDays from the service's own configuration. On each tick of the platform background
 * service, it removes old notes with one database statement.
 */
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.BackgroundServices;
using telmeRex.ServicePlatform.OpenTelemetry;

namespace Example.Notes;

public class NotesCleanupConfig
{
    public int KeepDays { get; set; }
}

// Deletes notes older than ServiceConfig:KeepDays, every BackgroundServices:NotesCleanupService:Interval.
public class NotesCleanupService(IConfiguration configuration, PlatformTelemetry platformTelemetry, IServiceScopeFactory scopeFactory)
    : BaseBackgroundService<NotesCleanupConfig>(configuration, platformTelemetry, scopeFactory)
{
    protected override async Task ExecuteInternalAsync(IServiceProvider serviceProvider, CancellationToken stoppingToken)
    {
        // KeepDays 30 at noon gives a cut-off at noon thirty days earlier. KeepDays 0 removes
        // every note created before now.
        var before = DateTime.UtcNow.AddDays(-Config.KeepDays);
        // ExecuteDeleteAsync runs a single DELETE without loading rows or updating tracked
        // entities.
        await serviceProvider.GetRequiredService<ExampleDbContext>().Notes
            .Where(n => n.CreatedAtUtc < before).ExecuteDeleteAsync(stoppingToken);
    }
}
