/*
 * Source-generated LoggerMessage extension methods for a background job's lifecycle: start, each
 * run with its timestamp, finish with elapsed time, stop, and failure. Event ids 20 to 24 identify
 * these entries.
 */
using Microsoft.Extensions.Logging;

namespace telmeRex.ServicePlatform.Logging;

public static partial class BackgroundServiceMessages
{
    [LoggerMessage(EventId = 20,
        Level = LogLevel.Information,
        Message = "Service {Name} is starting.")]
    public static partial void BackgroundServiceIsStarting(this ILogger logger, string name);

    [LoggerMessage(EventId = 21,
        Level = LogLevel.Information,
        Message = "{Name} is running at: {Time}")]
    public static partial void BackgroundServiceIsRunning(this ILogger logger, string name, DateTimeOffset time);

    [LoggerMessage(EventId = 22,
        Level = LogLevel.Information,
        Message = "{Name} finished its job in {Time}.")]
    public static partial void BackgroundServiceFinished(this ILogger logger, string name, TimeSpan time);

    [LoggerMessage(EventId = 23,
        Level = LogLevel.Information,
        Message = "{Name} is stopped.")]
    public static partial void BackgroundServiceStopped(this ILogger logger, string name);

    /// <summary>
    /// The exception's type name and message are passed as plain strings, not as an Exception, so
    /// no stack trace is attached to this entry.
    /// </summary>
    [LoggerMessage(EventId = 24,
        Level = LogLevel.Error,
        Message = "Service {Name} threw an error while executing job. {ExceptionType}: {ExceptionMessage}.")]
    public static partial void BackgroundServiceThrowsAnError(this ILogger logger, string name, string exceptionType,
        string exceptionMessage);
}
