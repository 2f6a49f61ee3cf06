/*
 * Base for message consumers. It wraps the subclass's ConsumeInternal with logs for the incoming
 * message as JSON, the start, the elapsed milliseconds and the finish. On any exception it logs
 * the failure and rethrows it to the caller.
 */
using System.Diagnostics;
using System.Text.Json;
using telmeRex.ServicePlatform.Logging;
using Microsoft.Extensions.Logging;

namespace telmeRex.ServicePlatform.Messaging;

public abstract class BaseConsumer<T> : IConsumer<T>
    where T : class
{
    private readonly ILogger _logger;

    protected abstract Task ConsumeInternal(IConsumeContext<T> context);

    public BaseConsumer(ILogger logger)
    {
        _logger = logger;
    }

    public async Task Consume(IConsumeContext<T> context)
    {
        // A message without an id is logged as "unset" instead of failing.
        var messageId = context.MessageId?.ToString() ?? "unset";
        
        try
        {
            // Serialization runs inside the try, so a message that cannot be serialized is logged
            // as a processing failure and never reaches ConsumeInternal.
            MessagingMessages.MessageIncoming(_logger, messageId, JsonSerializer.Serialize(context.Message));
            MessagingMessages.MessageProcessingStart(_logger, messageId);
            
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            
            await ConsumeInternal(context);
            
            stopWatch.Stop();
            
            MessagingMessages.MessageProcessingTime(_logger, messageId, stopWatch.ElapsedMilliseconds);
            MessagingMessages.MessageProcessingFinish(_logger, messageId);
        }
        catch (Exception e)
        {
            MessagingMessages.MessageProcessingFailed(_logger, messageId, e);
            // A bare throw keeps the original stack trace and leaves handling of the failure to
            // the caller. This class only logs it.
            throw;
        }
    }
}
