/*
 * Wraps a message whose handling threw in a FaultMessage of the message's runtime type and
 * publishes it through a new MessageBus over the runtime.
 */
using System.Reflection;
using Wolverine;
using Wolverine.Runtime;

namespace telmeRex.ServicePlatform.Messaging;

internal static class FaultPublisher
{
	private static readonly MethodInfo CreateFaultMethod = typeof(FaultPublisher).GetMethod(nameof(CreateFault), BindingFlags.Static | BindingFlags.NonPublic)!;

	public static async ValueTask PublishFaultAsync(IWolverineRuntime runtime, IEnvelopeLifecycle lifecycle, Exception exception)
	{
		var envelope = lifecycle.Envelope;
		var message = envelope?.Message;
		if (envelope is null || message is null)
			return; // Nothing to fault.

		if (RabbitMqNaming.TryGetFaultedType(message.GetType(), out _))
			return; // Already a fault — avoid loops.

		// The envelope holds the message only as object, so reflection closes CreateFault over its
		// runtime type.
		var fault = CreateFaultMethod.MakeGenericMethod(message.GetType()).Invoke(null, [message, envelope.Id, exception])!;

		var bus = new MessageBus(runtime);
		await bus.PublishAsync(fault);
	}

	/// <summary>
	/// Exceptions gets exactly one entry, which includes the full ToString text.
	/// </summary>
	private static FaultMessage<T> CreateFault<T>(T message, Guid messageId, Exception exception) where T : class => new()
	{
		Message = message,
		FaultedMessageId = messageId,
		Timestamp = DateTime.UtcNow,
		Exceptions = [ExceptionInfo.From(exception)],
	};
}
