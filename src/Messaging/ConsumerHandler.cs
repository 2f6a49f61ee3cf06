/*
 * Adapts a received wire message to the consumer's own message type and hands it over with the
 * envelope's message id and the cancellation token in one context object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Wolverine;

namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Handler wolverine routes messages to when a consumer is registered through
/// <see cref="IRabbitMqBusConfigurator.AddConsumer{TConsumer}"/>. It passes each message
/// on to the registered <typeparamref name="TConsumer"/>.
/// For a fault message, <typeparamref name="TWire"/> is <see cref="FaultMessage{T}"/>,
/// the wire shape of <see cref="IFault{T}"/>.
/// </summary>
public sealed class ConsumerHandler<TConsumer, TMessage, TWire>
    where TConsumer : class, IConsumer<TMessage>
    where TMessage : class
    where TWire : class, TMessage
{
    public Task Handle(TWire message, Envelope envelope, TConsumer consumer, CancellationToken cancellationToken)
    {
        // An empty envelope id reaches the consumer as a missing id (null).
        var messageId = envelope.Id == Guid.Empty ? (Guid?)null : envelope.Id;
        // TWire derives from TMessage, so the wire object is passed on as the consumer's message
        // without conversion.
        return consumer.Consume(new ConsumeContext<TMessage>(message, messageId, cancellationToken));
    }
}
