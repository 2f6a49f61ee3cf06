namespace telmeRex.ServicePlatform.Messaging
{
    /// <summary>
    /// Хук на запись в outbox — позволяет сервису подмешивать свойства сообщения,
    /// не зная формата сообщения заранее.
    /// </summary>
    public interface IOutboxInterceptor<T> where T : class
    {
        /// <summary>
        /// Вызывается перед записью сообщения в outbox.
        /// </summary>
        Task OnBeforePublishAsync(OutboxMessageContext<T> context, CancellationToken cancellationToken = default);
    }
}
