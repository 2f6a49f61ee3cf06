/*
 * A consumer of one message type, registered through IRabbitMqBusConfigurator.AddConsumer and
 * called by ConsumerHandler for each received message.
 */
namespace telmeRex.ServicePlatform.Messaging;

public interface IConsumer<TMessage> where TMessage : class
{
    Task Consume(IConsumeContext<TMessage> context);
}
