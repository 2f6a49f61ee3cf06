/*
 * The untyped view of a FaultMessage that MassTransitFaultSerializer writes.
 */
namespace telmeRex.ServicePlatform.Messaging;

public interface IFaultMessage
{
    object FaultedMessage { get; }
    ExceptionInfo[] Exceptions { get; }
    Guid FaultedMessageId { get; }
    DateTime Timestamp { get; }
}
