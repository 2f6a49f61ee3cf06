/*
 * Writes FaultMessage instances as MassTransit-style JSON fault envelopes; every read path and
 * WriteMessage throw NotSupportedException.
 */
using System.Text.Json;
using Wolverine;
using Wolverine.Runtime.Serialization;

namespace telmeRex.ServicePlatform.Messaging;

internal sealed class MassTransitFaultSerializer : IMessageSerializer
{
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	public string ContentType => "application/vnd.masstransit+json";

	public byte[] Write(Envelope envelope)
	{
		// Accepts only an IFaultMessage whose type RabbitMqNaming maps to a faulted message type;
		// that type supplies both URNs below.
		if (envelope.Message is not IFaultMessage fault || !RabbitMqNaming.TryGetFaultedType(envelope.Message.GetType(), out var messageType))
			throw new InvalidOperationException($"{nameof(MassTransitFaultSerializer)} can only write {typeof(FaultMessage<>).Name}, got {envelope.Message?.GetType().FullName}.");

		var messageUrn = RabbitMqNaming.MessageUrn(messageType);

		var exceptions = fault.Exceptions.Select(e => new { exceptionType = e.ExceptionType, message = e.Message, stackTrace = e.StackTrace, fullText = e.FullText });
		// Mirrors a fault body: a new faultId on every write, the original message id, the
		// captured exceptions and the faulted message's URN.
		var body = new
		{
			faultId = Guid.NewGuid(),
			faultedMessageId = fault.FaultedMessageId,
			timestamp = fault.Timestamp,
			exceptions,
			faultMessageTypes = new[] { messageUrn },
			message = fault.FaultedMessage,
		};

		var wire = new
		{
			messageId = envelope.Id,
			conversationId = envelope.ConversationId,
			messageType = new[] { RabbitMqNaming.FaultUrn(messageType), "urn:message:MassTransit:Fault" },
			message = body,
			sentTime = DateTime.UtcNow,
		};

		return JsonSerializer.SerializeToUtf8Bytes(wire, JsonOptions);
	}

	public object ReadFromData(Type messageType, Envelope envelope) => throw new NotSupportedException();

	public object ReadFromData(byte[] data) => throw new NotSupportedException();

	public byte[] WriteMessage(object message) => throw new NotSupportedException();
}
