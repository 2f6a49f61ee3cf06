namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Сообщение из dead-letter очереди.
/// </summary>
public class DeadLetterMessage
{
    /// <summary>
    /// Идентификатор DLQ-записи.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Идентификатор оригинального сообщения из outbox (если был установлен).
    /// </summary>
    public Guid OriginalMessageId { get; set; }

    /// <summary>
    /// Собственное имя типа оригинального сообщения.
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Полезная нагрузка сообщения в формате JSON.
    /// </summary>
    public string Payload { get; set; }

    /// <summary>
    /// Описание ошибки, приведшей к перемещению в DLQ.
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// Количество обработанных вхождений (включая последнюю неудачную попытку).
    /// </summary>
    public int RetryCount { get; set; }

    /// <summary>
    /// Дата создания оригинального сообщения (из outbox).
    /// </summary>
    public DateTime OriginalCreatedAt { get; set; }

    /// <summary>
    /// Дата перемещения в DLQ (UTC).
    /// </summary>
    public DateTime MovedAt { get; set; }

    /// <summary>
    /// Флаг готовности к повторной обработке (устанавливается вручную или backfill-скриптом).
    /// </summary>
    public bool Requeue { get; set; }

    /// <summary>
    /// Дата фактической публикации сообщения после requeue (UTC).
    /// </summary>
    public DateTime? ReprocessedAt { get; set; }
}
