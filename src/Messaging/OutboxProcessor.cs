/*
 * A background loop that polls the outbox, publishes pending messages oldest first in batches, and
 * moves messages it cannot handle to dead letters. Each cycle opens a scope and loads up to
 * BatchSize unprocessed rows. For each row it resolves the stored type name to a closed
 * ProcessMessageAsync, which deserializes the payload, runs the interceptors and publishes. A
 * failure raises RetryCount and leaves the row pending until MaxRetries is reached. A cycle saves
 * all its row changes once, at the end.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

using telmeRex.ServicePlatform.Models.Messaging;

namespace telmeRex.ServicePlatform.Messaging;

public class OutboxProcessor : BackgroundService
{
	private static readonly MethodInfo ProcessMessageMethod =
		typeof(OutboxProcessor).GetMethod(nameof(ProcessMessageAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

	/// <summary>
	/// Static and keyed by type name, including null for names that do not resolve, so Type.GetType
	/// runs once per name for the life of the process.
	/// </summary>
	private static readonly ConcurrentDictionary<string, MethodInfo?> MethodCache = new();

	private readonly IServiceScopeFactory _scopeFactory;
	private readonly ILogger<OutboxProcessor> _logger;
	private readonly OutboxProcessorOptions _options;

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

			// Runs after every cycle, including a failed one, so errors are retried at the polling
			// interval rather than in a tight loop.
			await Task.Delay(TimeSpan.FromSeconds(_options.PollingIntervalSeconds), stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
		}

		_logger.LogInformation("OutboxProcessor stopped");
	}

	private async Task ProcessPendingMessages(CancellationToken cancellationToken)
	{
		// A new scope per cycle gives a new DbContext, so tracked rows do not build up across
		// cycles.
		using var scope = _scopeFactory.CreateScope();

		var dbContext = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();

		var messages = await dbContext.OutboxMessages
			.Where(m => m.ProcessedAt == null)
			.OrderBy(m => m.CreatedAt)
			.Take(_options.BatchSize)
			.ToListAsync(cancellationToken);

		if (messages.Count == 0)
			return;

		_logger.LogDebug("Fetched {Count} pending outbox messages", messages.Count);

		var published = 0;

		foreach (var message in messages)
		{
			try
			{
				// Type is required by the table mapping, so a stored row always has one.
				var method = MethodCache.GetOrAdd(message.Type!, typeName =>
				{
					var clrType = Type.GetType(typeName);
					return clrType is not null
						? ProcessMessageMethod.MakeGenericMethod(clrType)
						: null;
				});

				if (method is null)
				{
					_logger.LogWarning(
						"Unknown message type {Type}, moving outbox message {Id} to DLQ",
						message.Type, message.Id);

					// An unresolvable type goes to dead letters on the first attempt, without
					// counting as a retry.
					MoveToDeadLetter(dbContext, message, $"Unknown message type: {message.Type}");
					continue;
				}

				// Invoke returns the Task<bool> as object. Awaiting it rethrows deserialization,
				// interceptor or publish failures here, so they reach the catch below.
				var wasPublished = await (Task<bool>)method.Invoke(this, [scope.ServiceProvider, message, cancellationToken])!;

				if (wasPublished)
					published++;
			}
			catch (Exception ex)
			{
				// E.g. with MaxRetries 5, the fifth failure (RetryCount 5) moves the row to dead
				// letters. Earlier failures leave it pending for the next cycle.
				message.RetryCount++;

				_logger.LogWarning(ex,
					"Failed to publish outbox message {Id} (attempt {Attempt}/{Max})",
					message.Id, message.RetryCount, _options.MaxRetries);

				if (message.RetryCount >= _options.MaxRetries)
					MoveToDeadLetter(dbContext, message, ex.ToString());
			}
		}

		// One save commits the ProcessedAt stamps, retry counts and dead-letter moves of the whole
		// batch together.
		await dbContext.SaveChangesAsync(cancellationToken);

		_logger.LogInformation(
			"Outbox cycle complete: {Published}/{Total} messages published",
			published, messages.Count);
	}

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
			MovedAt = DateTime.UtcNow,
		});

		// Removing the row keeps it out of later pending queries; the dead letter keeps its id,
		// payload and retry count.
		dbContext.OutboxMessages.Remove(message);
	}

	// Called via reflection with the concrete type resolved at runtime.
	private async Task<bool> ProcessMessageAsync<T>(
		IServiceProvider serviceProvider,
		OutboxMessage message,
		CancellationToken cancellationToken)
		where T : class
	{
		_logger.LogDebug("Deserializing outbox message {Id} as {Type}", message.Id, typeof(T).Name);

		var payload = JsonSerializer.Deserialize<T>(message.Payload!)
			?? throw new InvalidOperationException($"Deserialization returned null for outbox message {message.Id}");

		var context = new OutboxMessageContext<T>
		{
			MessageId = message.Id,
			Payload = payload,
			CreatedAt = message.CreatedAt,
		};

		// Interceptors run in resolution order, and the first one to set Skip stops the rest.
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

		if (context.Skip)
		{
			// Mark as processed so the message is not retried — the interceptor
			// made a deliberate decision not to publish it.
			message.ProcessedAt = DateTime.UtcNow;
			return false;
		}

		var sw = Stopwatch.StartNew();

		var messageBus = serviceProvider.GetRequiredService<IMessageBus>();
		// Publishes context.Payload, so a payload replaced by an interceptor is what goes out.
		await messageBus.Publish(context.Payload, cancellationToken);

		sw.Stop();

		// Set only after Publish returns, so a throwing publish leaves the row pending for a
		// retry.
		message.ProcessedAt = DateTime.UtcNow;

		_logger.LogInformation(
			"Published outbox message {Id} of type {Type} in {ElapsedMs}ms",
			message.Id, typeof(T).Name, sw.ElapsedMilliseconds);

		return true;
	}
}
