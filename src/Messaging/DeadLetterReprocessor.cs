/*
 * Background service that, on a fixed polling interval, moves dead-letter rows flagged Requeue
 * back into the outbox. Each cycle opens a fresh scope and MessagingDbContext and takes up to
 * BatchSize flagged rows, oldest MovedAt first. For each row it adds a new outbox message with the
 * same type and payload and deletes the dead-letter row, then saves everything in one
 * SaveChangesAsync call. A failing cycle is logged and the loop goes on. Cancellation ends the
 * loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace telmeRex.ServicePlatform.Messaging;

public class DeadLetterReprocessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DeadLetterReprocessor> _logger;
    private readonly DeadLetterReprocessorOptions _options;

    public DeadLetterReprocessor(
        IServiceScopeFactory scopeFactory,
        ILogger<DeadLetterReprocessor> logger,
        IOptions<DeadLetterReprocessorOptions> options)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("DeadLetterReprocessor started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RequeueMessages(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation is logged, and the next cycle still runs
                // after the delay, so one bad batch does not stop the service.
                _logger.LogError(ex, "Unhandled error during DLQ reprocessing cycle");
            }

            // The delay follows every cycle, failed ones included. A cancellation here ends the
            // loop and the stopped line is logged; one inside a cycle throws out of ExecuteAsync.
            await Task.Delay(
                TimeSpan.FromSeconds(_options.PollingIntervalSeconds),
                stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        _logger.LogInformation("DeadLetterReprocessor stopped");
    }

    private async Task RequeueMessages(CancellationToken cancellationToken)
    {
        // A new scope per cycle gives a short-lived DbContext. The hosted service lives as a
        // singleton and cannot hold a scoped context itself.
        using var scope = _scopeFactory.CreateScope();

        var dbContext = scope.ServiceProvider
            .GetRequiredService<MessagingDbContext>();

        // With BatchSize 50 and 120 flagged rows, successive cycles take 50, 50, then 20, oldest
        // first.
        var messages = await dbContext.DeadLetterMessages
            .Where(m => m.Requeue)
            .OrderBy(m => m.MovedAt)
            .Take(_options.BatchSize)
            .ToListAsync(cancellationToken);

        if (messages.Count == 0)
        {
            return;
        }

        _logger.LogDebug(
            "Found {Count} DLQ messages marked for requeue",
            messages.Count);

        foreach (var dlqMessage in messages)
        {
            // The outbox row gets a fresh Id and the current UTC time. The original message id,
            // error and retry count are not carried over.
            dbContext.OutboxMessages.Add(new OutboxMessage
            {
                Id = Guid.NewGuid(),
                Type = dlqMessage.Type,
                Payload = dlqMessage.Payload,
                CreatedAt = DateTime.UtcNow
            });

            // Insert and removal are in the same change set, so one SaveChangesAsync commits both
            // or, if it fails, neither.
            dbContext.DeadLetterMessages.Remove(dlqMessage);
        }

        await dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Requeued {Count} DLQ messages back to outbox",
            messages.Count);
    }
}
