/*
 * Maps outbox rows to the outbox_messages table in the messaging schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace telmeRex.ServicePlatform.Messaging;

public class OutboxMessageConfiguration : IEntityTypeConfiguration<OutboxMessage>
{
	public void Configure(EntityTypeBuilder<OutboxMessage> builder)
	{
		builder.ToTable("outbox_messages", MessagingDbContext.Schema);

		builder.HasKey(x => x.Id);
		// Ids come from EnqueueMessage in code, so the database must not generate them.
		builder.Property(x => x.Id).ValueGeneratedNever();

		builder.Property(x => x.Type).IsRequired().HasMaxLength(512);
		builder.Property(x => x.Payload).IsRequired();
		builder.Property(x => x.CreatedAt).IsRequired();
		builder.Property(x => x.RetryCount).IsRequired().HasDefaultValue(0);

		// A partial index over unpublished rows only serves the processor's pending-by-age query;
		// the filter is raw SQL naming the column processed_at.
		builder.HasIndex(x => x.CreatedAt).HasFilter("processed_at IS NULL");
	}
}
