/*
 * Wraps the Wolverine message bus so that publishing and sending wait until Wolverine reports it
 * has started. Publish leaves routing to Wolverine, while Send always targets one fixed queue
 * endpoint.
 */
using telmeRex.ServicePlatform.Interfaces;
using telmeRex.ServicePlatform.Messaging;
using IWolverineBus = Wolverine.IMessageBus;
using MassTransit;

namespace telmeRex.ServicePlatform.Models.Messaging;

/// <summary>
/// Обертка над Wolverine IMessageBus, которая дожидается запуска Wolverine перед публикацией и отправкой сообщений.
/// Отправка (Send) выполняется в очередь по умолчанию.
/// </summary>
public class MessageBus : IMessageBus
{
    private IWolverineBus _bus;
    private WolverineReadiness _readiness;
    private static readonly Uri DefaultQueue = new("rabbitmq://queue/telmerex-default");

    public MessageBus(IWolverineBus bus, WolverineReadiness readiness)
    {
        _bus = bus;
        _readiness = readiness;
    }

    public async Task Publish<T>(T message, CancellationToken cancellationToken = default) where T : class
    {
        // Cancellation is checked before waiting, so an already-cancelled token fails without
        // touching the bus.
        cancellationToken.ThrowIfCancellationRequested();
        
        await _readiness.WaitUntilStartedAsync(cancellationToken: cancellationToken);
        
        // The token reaches only the readiness wait, so once publishing starts, cancelling has no
        // effect on it.
        await _bus.PublishAsync(message);
    }

    public async Task Send<T>(T message, CancellationToken cancellationToken = default) where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        await _readiness.WaitUntilStartedAsync(cancellationToken: cancellationToken);
        
        // Every Send goes to this single queue whatever the message type.
        var endpoint = _bus.EndpointFor(DefaultQueue);
        await endpoint.SendAsync(message);
    }

    // The Wolverine transport declares no reply queues (see WolverineRabbitMqSetup) and consumers
    // return no response, so request/response is not available on this bus.
    public Task<Response<TResponse>> Request<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken = default)
        where TRequest : class where TResponse : class =>
        throw new NotSupportedException("Request/response is not supported by the Wolverine RabbitMQ transport.");
}
