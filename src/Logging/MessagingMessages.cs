/*
 * Source-generated logging extensions for RabbitMQ message handling, keyed by message id, using
 * event ids 500 to 505 with 503 skipped.
 */
using Microsoft.Extensions.Logging;

namespace telmeRex.ServicePlatform.Logging;

public static partial class MessagingMessages
{
    /// <summary>
    /// Logged at Trace because the whole message body is written.
    /// </summary>
    [LoggerMessage(EventId = 500,
        Level = LogLevel.Trace,
        Message = "RabbitMQ Message {Id} incoming: {Message}.")]
    public static partial void MessageIncoming(this ILogger logger, string id, string message);

    [LoggerMessage(EventId = 501,
        Level = LogLevel.Information,
        Message = "RabbitMQ Message {Id} processing started.")]
    public static partial void MessageProcessingStart(this ILogger logger, string id);

    [LoggerMessage(EventId = 502,
        Level = LogLevel.Information,
        Message = "RabbitMQ Message {Id} processing finished.")]
    public static partial void MessageProcessingFinish(this ILogger logger, string id);

    /// <summary>
    /// The time value is logged in milliseconds.
    /// </summary>
    [LoggerMessage(EventId = 504,
        Level = LogLevel.Debug,
        Message = "RabbitMQ Message {Id} processing time: {time}ms.")]
    public static partial void MessageProcessingTime(this ILogger logger, string id, long time);

    /// <summary>
    /// Because the exception is an Exception parameter, the generator attaches it to the log entry
    /// instead of placing it in the template.
    /// </summary>
    [LoggerMessage(EventId = 505,
        Level = LogLevel.Error,
        Message = "RabbitMQ Message {Id} processing failed.")]
    public static partial void MessageProcessingFailed(this ILogger logger, string id, Exception exception);
}
