/*
 * What a consumer gets with each message: the message, its envelope id (null when unset) and the
 * cancellation token of the listener.
 */
namespace telmeRex.ServicePlatform.Messaging;

public interface IConsumeContext<out TMessage> where TMessage : class
{
    TMessage Message { get; }
    Guid? MessageId { get; }
    CancellationToken CancellationToken { get; }
}
