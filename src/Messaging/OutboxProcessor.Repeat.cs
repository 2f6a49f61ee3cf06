/*
 * A background service that polls the outbox and publishes pending messages through IMessageBus.
 * Each cycle opens a new DI scope and DbContext, reads up to BatchSize unprocessed rows oldest
 * first, and resolves each row's Type name to a closed ProcessMessageAsync<T> through reflection.
 * All changes are saved once, at the end of the batch. An interceptor can skip a message; a
 * failure raises its RetryCount, and at MaxRetries the row moves to the dead-letter table.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using telmeRex.ServicePlatform.Models.Messaging;

namespace telmeRex.ServicePlatform.Messaging;

public class OutboxProcessorOptions
{
    /// <summary>
    /// By default the service polls every 5 seconds, takes up to 50 messages per cycle, and
    /// dead-letters a message after its 5th failed attempt.
    /// </summary>
    public int PollingIntervalSeconds { get; set; } = 5;
    public int BatchSize { get; set; } = 50;
    public int MaxRetries { get; set; } = 5;
}

public class OutboxProcessor : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OutboxProcessor> _logger;
    private readonly OutboxProcessorOptions _options;

    /// <summary>
    /// This is the open generic definition, located by name using non-public instance flags. It is
    /// closed per payload type when messages are processed.
    /// </summary>
    private static readonly MethodInfo ProcessMessageMethod =
        typeof(OutboxProcessor).GetMethod(nameof(ProcessMessageAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Maps each type name to its closed method, or to null when the name does not resolve. An
    /// unknown name is therefore resolved only once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MethodInfo?> MethodCache = new();

    public OutboxProcessor(
        IServiceScopeFactory scopeFactory,
        ILogger<OutboxProcessor> logger,
        IOptions<OutboxProcessorOptions> options)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("OutboxProcessor started");

        // Any error in a cycle other than cancellation is logged, and polling continues after the
        // delay.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ProcessPendingMessages(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Unhandled error during outbox processing cycle");
            }

            // SuppressThrowing lets the delay end quietly on shutdown, after which the while
            // condition ends the loop.
            await Task.Delay(
                TimeSpan.FromSeconds(_options.PollingIntervalSeconds),
                stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        _logger.LogInformation("OutboxProcessor stopped");
    }

    private async Task ProcessPendingMessages(CancellationToken cancellationToken)
    {
        // A new scope per cycle gives a fresh DbContext, so tracked entities do not build up
        // across cycles.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();
        var messages = await dbContext.OutboxMessages
            .Where(m => m.ProcessedAt == null)
            .OrderBy(m => m.CreatedAt)
            .Take(_options.BatchSize)
            .ToListAsync(cancellationToken);

        if (messages.Count == 0)
        {
            return;
        }

        _logger.LogDebug("Fetched {Count} pending outbox messages", messages.Count);

        var published = 0;
        foreach (var message in messages)
        {
            try
            {
                var method = MethodCache.GetOrAdd(message.Type, typeName =>
                {
                    // Type.GetType usually needs an assembly-qualified name unless the type lives
                    // in the calling assembly or the core library.
                    var type = Type.GetType(typeName);
                    return type != null
                        ? ProcessMessageMethod.MakeGenericMethod(type)
                        : null;
                });

                if (method == null)
                {
                    _logger.LogWarning(
                        "Unknown message type {Type}, moving outbox message {Id} to DLQ",
                        message.Type, message.Id);
                    MoveToDeadLetter(dbContext, message, $"Unknown message type: {message.Type}");
                    continue;
                }

                // The returned Task<bool> is awaited, so publish failures reach the catch below.
                // True means the message was published; false means it was skipped.
                var success = await (Task<bool>)method.Invoke(this, [scope.ServiceProvider, message, cancellationToken])!;
                if (success) published++;
            }
            catch (Exception ex)
            {
                // With MaxRetries of 5, the fifth failure raises RetryCount to 5 and the row is
                // dead-lettered. Earlier failures leave ProcessedAt null, so the row is fetched
                // again in the next cycle.
                message.RetryCount++;
                _logger.LogWarning(ex,
                    "Failed to publish outbox message {Id} (attempt {Attempt}/{Max})",
                    message.Id, message.RetryCount, _options.MaxRetries);

                if (message.RetryCount >= _options.MaxRetries)
                {
                    MoveToDeadLetter(dbContext, message, ex.ToString());
                }
            }
        }

        // A single save stores processed timestamps, retry counts and dead-letter moves together.
        // If the save fails, none of this cycle's row changes are persisted, even though the
        // messages were already published.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Skipped, failed and dead-lettered messages are not counted in Published.
        _logger.LogInformation(
            "Outbox cycle complete: {Published}/{Total} messages published",
            published, messages.Count);
    }

    /// <summary>
    /// Copies the row, its error text and its retry count into DeadLetterMessages, then deletes the
    /// row from the outbox. Both changes take effect at the next SaveChangesAsync.
    /// </summary>
    private static void MoveToDeadLetter(MessagingDbContext dbContext, OutboxMessage message, string error)
    {
        dbContext.DeadLetterMessages.Add(new DeadLetterMessage
        {
            Id = Guid.NewGuid(),
            OriginalMessageId = message.Id,
            Type = message.Type,
            Payload = message.Payload,
            Error = error,
            RetryCount = message.RetryCount,
            OriginalCreatedAt = message.CreatedAt,
            MovedAt = DateTime.UtcNow
        });

        dbContext.OutboxMessages.Remove(message);
    }

    private async Task<bool> ProcessMessageAsync<T>(IServiceProvider serviceProvider, OutboxMessage message,
        CancellationToken cancellationToken) where T : class
    {
        _logger.LogDebug("Deserializing outbox message {Id} as {Type}", message.Id, typeof(T).Name);

        // A payload that deserializes to null is thrown as an error, so the caller counts it as a
        // failed attempt.
        var payload = JsonSerializer.Deserialize<T>(message.Payload);
        if (payload == null)
        {
            throw new InvalidOperationException($"Deserialization returned null for outbox message {message.Id}");
        }

        var context = new OutboxMessageContext<T>
        {
            MessageId = message.Id,
            Payload = payload,
            CreatedAt = message.CreatedAt
        };

        // The first interceptor that sets Skip stops the remaining ones from running.
        var interceptors = serviceProvider.GetServices<IOutboxInterceptor<T>>();
        foreach (var interceptor in interceptors)
        {
            await interceptor.OnBeforePublishAsync(context, cancellationToken);
            if (context.Skip)
            {
                _logger.LogInformation(
                    "Outbox message {Id} skipped by interceptor {Interceptor}",
                    message.Id, interceptor.GetType().Name);
                break;
            }
        }

        // A skipped message is still marked processed so it is not fetched again, but it returns
        // false and is not counted as published.
        if (context.Skip)
        {
            message.ProcessedAt = DateTime.UtcNow;
            return false;
        }

        var sw = Stopwatch.StartNew();
        var messageBus = serviceProvider.GetRequiredService<IMessageBus>();
        await messageBus.Publish(context.Payload, cancellationToken);
        sw.Stop();

        // ProcessedAt is set only after Publish returns. If Publish throws, the row stays pending.
        message.ProcessedAt = DateTime.UtcNow;

        _logger.LogInformation(
            "Published outbox message {Id} of type {Type} in {ElapsedMs}ms",
            message.Id, typeof(T).Name, sw.ElapsedMilliseconds);

        return true;
    }
}
