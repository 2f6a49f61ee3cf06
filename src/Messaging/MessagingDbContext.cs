/*
 * Base EF Core context for services that use the outbox. It exposes the outbox and dead-letter
 * tables and stages messages for publishing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Messaging;

public class MessagingDbContext : DbContext
{
	public const string Schema = "messaging";

	protected MessagingDbContext(DbContextOptions options) : base(options) { }

	public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();

	public DbSet<DeadLetterMessage> DeadLetterMessages => Set<DeadLetterMessage>();

	/// <summary>
	/// Only adds the row, so it is written when the caller saves its own changes. typeof(T) and
	/// Serialize&lt;T&gt; use the declared type, so a derived object passed as its base is stored
	/// and replayed as the base.
	/// </summary>
	public void EnqueueMessage<T>(T message) where T : class
	{
		OutboxMessages.Add(new OutboxMessage
		{
			Id = Guid.NewGuid(),
			Type = typeof(T).AssemblyQualifiedName!,
			Payload = JsonSerializer.Serialize(message),
			CreatedAt = DateTime.UtcNow,
		});
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.ApplyConfiguration(new OutboxMessageConfiguration());
		modelBuilder.ApplyConfiguration(new DeadLetterMessageConfiguration());

		base.OnModelCreating(modelBuilder);
	}
}
