/*
 * A message whose handling failed, with the exceptions captured; a consumer of IFault<T> receives
 * the FaultMessage<T> that FaultPublisher publishes.
 */
namespace telmeRex.ServicePlatform.Messaging;

public interface IFault<out TMessage> where TMessage : class
{
    TMessage Message { get; }
    ExceptionInfo[] Exceptions { get; }
    Guid FaultedMessageId { get; }
    DateTime Timestamp { get; }
}
