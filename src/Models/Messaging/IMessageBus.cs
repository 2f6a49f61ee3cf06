/*
 * Message bus contract built on MassTransit types. Publish and Send are one-way and return no
 * reply, while Request awaits an answer wrapped in MassTransit's Response<TResponse>. All message
 * types must be reference types.
 */
using System.Threading;
using System.Threading.Tasks;
using MassTransit;

namespace telmeRex.ServicePlatform.Models.Messaging
{
    public interface IMessageBus
    {
        // Однонаправленный вызов: ответа отправитель не ждёт.
        Task Publish<T>(T message, CancellationToken cancellationToken = default) where T : class;

        Task Send<T>(T message, CancellationToken cancellationToken = default) where T : class;
        Task<Response<TResponse>> Request<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken = default)
            where TRequest : class
            where TResponse : class;
    }
}
