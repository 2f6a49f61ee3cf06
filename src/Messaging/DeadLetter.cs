/*
 * Defines the dead-letter record and its EF Core mapping to messaging.dead_letter_messages. A row
 * keeps the failed message's type, payload, error, retry count and timestamps, plus a Requeue flag
 * and a ReprocessedAt time. The filtered indexes cover rows that have not been reprocessed yet.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace telmeRex.ServicePlatform.Messaging;

public class DeadLetterMessage
{
    public Guid Id { get; set; }
    public Guid OriginalMessageId { get; set; }
    public string Type { get; set; } = null!;
    public string Payload { get; set; } = null!;
    public string Error { get; set; } = null!;
    public int RetryCount { get; set; }
    public DateTime OriginalCreatedAt { get; set; }
    public DateTime MovedAt { get; set; }
    public bool Requeue { get; set; }
    public DateTime? ReprocessedAt { get; set; }
}

public class DeadLetterMessageConfiguration : IEntityTypeConfiguration<DeadLetterMessage>
{
    public void Configure(EntityTypeBuilder<DeadLetterMessage> builder)
    {
        builder.ToTable("dead_letter_messages", schema: "messaging");

        builder.HasKey(x => x.Id);

        // The database never generates the key, so callers must set Id before saving.
        builder.Property(x => x.Id)
            .ValueGeneratedNever();

        builder.Property(x => x.OriginalMessageId)
            .IsRequired();

        builder.Property(x => x.Type)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(x => x.Payload)
            .IsRequired();

        builder.Property(x => x.Error)
            .IsRequired();

        builder.Property(x => x.RetryCount)
            .IsRequired();

        builder.Property(x => x.OriginalCreatedAt)
            .IsRequired();

        builder.Property(x => x.MovedAt)
            .IsRequired();

        // The database default is false, so a row written without this column is not flagged for
        // requeue.
        builder.Property(x => x.Requeue)
            .IsRequired()
            .HasDefaultValue(false);

        builder.HasIndex(x => x.OriginalMessageId);

        // The filter is raw SQL naming the columns requeue and reprocessed_at. It only matches if
        // the database columns carry exactly those names.
        builder.HasIndex(x => x.Requeue)
            .HasFilter("requeue = true AND reprocessed_at IS NULL");

        builder.HasIndex(x => x.ReprocessedAt)
            .HasFilter("reprocessed_at IS NULL");
    }
}
