namespace telmeRex.ServicePlatform.Messaging
{
    /// <summary>
    /// Контекст сообщения из очереди outbox.
    /// </summary>
    /// <typeparam name="T">Тип сообщения.</typeparam>
    public class OutboxMessageContext<T> where T : class
    {
        /// <summary>
        /// Идентификатор сообщения
        /// </summary>
        public Guid MessageId { get; init; }
        
        /// <summary>
        /// Сообщение.
        /// </summary>
        public T? Payload { get; set; }
        
        /// <summary>
        /// Дата создания сообщения.
        /// </summary>
        public DateTime CreatedAt { get; init; }
        
        /// <summary>
        /// Указывает, следует ли пропустить сообщение.
        /// </summary>
        public bool Skip { get; set; }
    }
}
