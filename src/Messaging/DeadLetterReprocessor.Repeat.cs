using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Фоновый воркер для повторной обработки сообщений, перемещённых в DLQ.
/// Читает сообщения с <see cref="DeadLetterMessage.Requeue"/> = true,
/// переносит их обратно в outbox_messages и удаляет из DLQ.
/// </summary>
public class DeadLetterReprocessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DeadLetterReprocessor> _logger;
    private readonly DeadLetterReprocessorOptions _options;

    /// <summary>
    /// Создает экземпляр <see cref="DeadLetterReprocessor"/>.
    /// </summary>
    /// <param name="scopeFactory"> Service Provider для DI. </param>
    /// <param name="logger"> Логгер. </param>
    /// <param name="options"> Параметры работы обработчика. </param>
    public DeadLetterReprocessor(
        IServiceScopeFactory scopeFactory,
        ILogger<DeadLetterReprocessor> logger,
        IOptions<DeadLetterReprocessorOptions> options)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _options = options.Value;
    }

    /// <inheritdoc />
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
                _logger.LogError(ex, "Unhandled error during DLQ reprocessing cycle");
            }

            // The delay runs after failures too, so a persistent error is retried only once per
            // interval. Cancelling during the delay ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(_options.PollingIntervalSeconds), stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        _logger.LogInformation("DeadLetterReprocessor stopped");
    }

    private async Task RequeueMessages(CancellationToken cancellationToken)
    {
        // A new scope per cycle gives a fresh DbContext, so tracked entities do not pile up
        // between cycles.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();

        // Oldest moved rows go first; the batch is capped by BatchSize. The query filters only on
        // Requeue, not on ReprocessedAt.
        var messages = await dbContext.DeadLetterMessages
            .Where(m => m.Requeue)
            .OrderBy(m => m.MovedAt)
            .Take(_options.BatchSize)
            .ToListAsync(cancellationToken);

        if (messages.Count == 0)
        {
            return;
        }

        _logger.LogDebug("Found {Count} DLQ messages marked for requeue", messages.Count);

        foreach (var message in messages)
        {
            // The message gets a new Id, so the outbox does not treat it as the original; the type
            // and payload are copied unchanged.
            dbContext.OutboxMessages.Add(new OutboxMessage
            {
                Id = Guid.NewGuid(),
                Type = message.Type,
                Payload = message.Payload,
                CreatedAt = DateTime.UtcNow
            });

            dbContext.DeadLetterMessages.Remove(message);
        }

        // One SaveChanges inserts into the outbox and deletes from the dead-letter table together,
        // so a message cannot be in both.
        await dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Requeued {Count} DLQ messages back to outbox", messages.Count);
    }
}
