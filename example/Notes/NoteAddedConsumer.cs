using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Messaging;

namespace Example.Notes;

// Reads the added note back; a note that is not stored fails, so the message is retried and then faulted.
public class NoteAddedConsumer(ExampleDbContext context, ILogger<NoteAddedConsumer> logger) : BaseConsumer<NoteAdded>(logger)
{
    protected override async Task ConsumeInternal(IConsumeContext<NoteAdded> consumeContext)
    {
        var note = await context.Notes.AsNoTracking().SingleOrDefaultAsync(n => n.Id == consumeContext.Message.Id, consumeContext.CancellationToken)
            ?? throw new NotFoundException($"Note {consumeContext.Message.Id} is not stored");
        logger.LogInformation("Note {Title} with priority {Priority} was added", note.Title, note.Priority);
    }
}

// Stamps each NoteAdded with the time it was written to the outbox.
public class NoteAddedInterceptor : IOutboxInterceptor<NoteAdded>
{
    public Task OnBeforePublishAsync(OutboxMessageContext<NoteAdded> context, CancellationToken cancellationToken = default)
    {
        context.Payload.EnqueuedAt = context.CreatedAt;
        return Task.CompletedTask;
    }
}
