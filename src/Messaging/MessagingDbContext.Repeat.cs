using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Контекст БД сервиса обмена событиями, содержащий таблицы transactional outbox и dead-letter queue.
/// </summary>
public class MessagingDbContext : DbContext
{
    /// <summary>
    /// Схема базы данных.
    /// </summary>        
    public const string Schema = "messaging";

    /// <summary>
    /// Сообщения outbox.
    /// </summary>
    public DbSet<OutboxMessage> OutboxMessages => Set<OutboxMessage>();
    
    /// <summary>
    /// Собщения Dead Letter.
    /// </summary>
    public DbSet<DeadLetterMessage> DeadLetterMessages => Set<DeadLetterMessage>();
    
    /// <summary>
    /// The constructor is protected, so each service derives its own context from this one.
    /// </summary>
    protected MessagingDbContext(DbContextOptions options)
        : base(options)
    {
    }

    /// <summary>
    /// Создает запись outbox для последующей публикации сообщения в очередь.
    /// </summary>
    /// <typeparam name="T"> Тип сообщения. </typeparam>
    /// <param name="message"> Сообщение. </param>
    public void EnqueueMessage<T>(T message)
        where T : class
    {
        // The message is only added to the change tracker; it is written by the caller's
        // SaveChanges, in the same transaction as the business changes.
        OutboxMessages.Add(new OutboxMessage
        {
            Id = Guid.NewGuid(),
            Type = typeof(T).AssemblyQualifiedName,
            Payload = JsonSerializer.Serialize(message),
            CreatedAt = DateTime.UtcNow
        });
    }
    
    /// <inheritdoc/>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new OutboxMessageConfiguration());
        modelBuilder.ApplyConfiguration(new DeadLetterMessageConfiguration());
        
        // The base call comes after the messaging configurations; derived contexts should call
        // this method too.
        base.OnModelCreating(modelBuilder);
    }
}
