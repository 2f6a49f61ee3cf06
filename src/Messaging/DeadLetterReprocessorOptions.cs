namespace telmeRex.ServicePlatform.Messaging;

/// <summary>
/// Параметры работы <see cref="DeadLetterReprocessor"/>.
/// </summary>
public class DeadLetterReprocessorOptions
{
    /// <summary>
    /// Интервал опроса DLQ в секундах. По умолчанию — 30.
    /// </summary>
    public int PollingIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Максимальный размер пачки сообщений за один цикл. По умолчанию — 50.
    /// </summary>
    public int BatchSize { get; set; } = 50;
}
