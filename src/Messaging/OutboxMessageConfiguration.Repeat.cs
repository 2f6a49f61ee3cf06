/*
 * EF Core mapping of OutboxMessage to the messaging.outbox_messages table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace telmeRex.ServicePlatform.Messaging;

public class OutboxMessageConfiguration : IEntityTypeConfiguration<OutboxMessage>
{
    public void Configure(EntityTypeBuilder<OutboxMessage> builder)
    {
        builder.ToTable("outbox_messages", "messaging");

        builder.HasKey(x => x.Id);
        // The database never generates ids, so the code that inserts rows must assign them.
        builder.Property(x => x.Id).ValueGeneratedNever();
        builder.Property(x => x.Type).IsRequired().HasMaxLength(512);
        builder.Property(x => x.Payload).IsRequired();
        builder.Property(x => x.CreatedAt).IsRequired();
        builder.Property(x => x.RetryCount).IsRequired().HasDefaultValue(0);

        // A partial index over unprocessed rows only. It matches the processor's query, which
        // filters on ProcessedAt being null and orders by CreatedAt. The filter refers to the
        // column as processed_at.
        builder.HasIndex(x => x.CreatedAt)
            .HasFilter("processed_at IS NULL");
    }
}
