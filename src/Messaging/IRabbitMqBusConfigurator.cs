/*
 * What the service's callback gets from AddRabbitMq: registers consumers, each with its options.
 */
namespace telmeRex.ServicePlatform.Messaging;

public interface IRabbitMqBusConfigurator
{
    IRabbitMqBusConfigurator AddConsumer<TConsumer>(Action<ConsumerOptions>? configure = null)
        where TConsumer : class;
}
