/*
 * Adapts MassTransit to IMessageBus. Publish fans a message out to subscribers through the publish
 * endpoint, Send delivers point-to-point to one fixed queue, and Request performs a
 * request/response round trip over the bus.
 */
using MassTransit;
using Microsoft.Extensions.Hosting;

namespace telmeRex.ServicePlatform.Models.Messaging;

public class MessageBus : IMessageBus
{
    private readonly IPublishEndpoint _publishEndpoint;
    private readonly ISendEndpointProvider _sendEndpointProvider;
    private readonly IBus _bus;

    public MessageBus(
        IPublishEndpoint publishEndpoint,
        ISendEndpointProvider sendEndpointProvider,
        IBus bus)
    {
        _publishEndpoint = publishEndpoint;
        _sendEndpointProvider = sendEndpointProvider;
        _bus = bus;
    }

    public async Task Publish<T>(T message, CancellationToken cancellationToken = default) where T : class
    {
        await _publishEndpoint.Publish(message, cancellationToken);
    }

    public async Task Send<T>(T message, CancellationToken cancellationToken = default) where T : class
    {
        // Every message type goes to this same queue, whatever T is; the endpoint is looked up on
        // each call, and the cancellation token is not passed to that lookup.
        var sendEndpoint = await _sendEndpointProvider.GetSendEndpoint(new Uri("queue:telmerex-default"));
        await sendEndpoint.Send(message, cancellationToken);
    }

    public async Task<Response<TResponse>> Request<TRequest, TResponse>(
        TRequest request,
        CancellationToken cancellationToken = default)
        where TRequest : class where TResponse : class
    {
        // A request client is built on each call and then awaited for a TResponse reply.
        return await _bus
            .CreateRequestClient<TRequest>()
            .GetResponse<TResponse>(request, cancellationToken);
    }
}
