/*
 * Base for MassTransit consumers that wraps the subclass's ConsumeInternal with logging. It logs
 * the incoming message as JSON, the start, the elapsed milliseconds and the finish. Any exception
 * is logged as a failure and then rethrown.
 */
using System.Diagnostics;
using System.Text.Json;
using MassTransit;
using Microsoft.Extensions.Logging;
using telmeRex.ServicePlatform.Logging;

namespace telmeRex.ServicePlatform.Messaging;

public abstract class BaseConsumer<T> : IConsumer<T> where T : class
{
    private readonly ILogger _logger;
    
    public BaseConsumer(ILogger logger)
    {
        _logger = logger;
    }
    
    public async Task Consume(ConsumeContext<T> context)
    {
        // A message without an id is logged under "unset" rather than null, so every log line for
        // it still has an id.
        var messageId = context.MessageId?.ToString() ?? "unset";
        
        Stopwatch? stopwatch = null;

        try
        {
            // Serialization runs inside the try, so a message that fails to serialize is also
            // logged as a processing failure.
            MessagingMessages.MessageIncoming(_logger, messageId, JsonSerializer.Serialize(context.Message));
            MessagingMessages.MessageProcessingStart(_logger, messageId);
            
            stopwatch = new Stopwatch();
            stopwatch.Start();
            await ConsumeInternal(context);
            stopwatch.Stop();
            
            MessagingMessages.MessageProcessingTime(_logger, messageId, stopwatch.ElapsedMilliseconds);
            MessagingMessages.MessageProcessingFinish(_logger, messageId);
            stopwatch = null;
        }
        catch (Exception exception)
        {
            MessagingMessages.MessageProcessingFailed(_logger, messageId, exception);
            // A bare throw keeps the original stack trace and lets MassTransit see the message as
            // failed rather than consumed.
            throw;
        }
    }

    protected abstract Task ConsumeInternal(ConsumeContext<T> context);
}
