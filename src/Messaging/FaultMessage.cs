/*
 * Carries a failed message with its id, fault time and captured exceptions; IFaultMessage exposes
 * the payload untyped for serializers.
 */
namespace telmeRex.ServicePlatform.Messaging;

public sealed class FaultMessage<TMessage> : IFault<TMessage>, IFaultMessage where TMessage : class
{
	public TMessage Message { get; set; } = null!;

	public ExceptionInfo[] Exceptions { get; set; } = [];

	public Guid FaultedMessageId { get; set; }

	public DateTime Timestamp { get; set; }

	object IFaultMessage.FaultedMessage => Message;
}
