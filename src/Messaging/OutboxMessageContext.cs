/*
 * Mutable view of one outbox message given to interceptors, which may replace Payload or set Skip.
 */
namespace telmeRex.ServicePlatform.Messaging;

public class OutboxMessageContext<T> where T : class
{
	public Guid MessageId { get; init; }

	public T Payload { get; set; } = null!;

	public DateTime CreatedAt { get; init; }

	public bool Skip { get; set; }
}
