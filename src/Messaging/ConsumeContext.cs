/*
 * Immutable holder that passes a message, its optional id and a cancellation token to consumers
 * through IConsumeContext. All values are fixed at construction.
 */
namespace telmeRex.ServicePlatform.Messaging;

internal sealed class ConsumeContext<TMessage> : IConsumeContext<TMessage>
    where TMessage : class
{
    public ConsumeContext(TMessage message, Guid? messageId, CancellationToken cancellationToken)
    {
        Message = message;
        MessageId = messageId;
        CancellationToken = cancellationToken;
    }

    public TMessage Message { get; }
    public Guid? MessageId { get; }
    public CancellationToken CancellationToken { get; }
}
