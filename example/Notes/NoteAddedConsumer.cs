using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Messaging;
using telmeRex.ServicePlatform.Notifications.Slack.Models;

namespace Example.Notes;

// Reads the added note back and tells Slack; a note that is not stored fails, so the message is retried and then faulted.
public class NoteAddedConsumer(ExampleDbContext context, ISlackNotificartionSender slack, ILogger<NoteAddedConsumer> logger) : BaseConsumer<NoteAdded>(logger)
{
    protected override async Task ConsumeInternal(IConsumeContext<NoteAdded> consumeContext)
    {
        var note = await context.Notes.AsNoTracking().SingleOrDefaultAsync(n => n.Id == consumeContext.Message.Id, consumeContext.CancellationToken)
            ?? throw new NotFoundException($"Note {consumeContext.Message.Id} is not stored");
        await slack.SendMessageAsync($"Note {note.Title} was added", "#notes", "notes");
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
