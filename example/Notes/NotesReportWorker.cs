/*
 * Logs the number of notes each time the platform worker runs it under the setting named by
 * WorkerName.
 */
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Worker;

namespace Example.Notes;

// Logs how many notes there are, on the schedule of its WorkerSetting row.
public class NotesReportWorker(IServiceProvider serviceProvider, ILogger<NotesReportWorker> logger) : BaseWorker(serviceProvider, logger)
{
    /// <summary>
    /// Shared with the seed row in ExampleDbContext, so the two must change together.
    /// </summary>
    public const string WorkerName = "notes-report";

    protected override string Name => WorkerName;

    protected override async Task ExecuteExternalAsync(AsyncServiceScope scope, CancellationToken stoppingToken)
    {
        // Counts every note, whatever its age or title.
        var count = await scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Notes.CountAsync(stoppingToken);
        _logger.LogInformation("There are {Count} notes", count);
    }
}
