/*
 * Tests the outbox through the example host. Notes posted over HTTP leave outbox rows that get
 * processed and delivered once. A row that can't be deserialized ends in dead letters after its
 * retries. A dead letter marked for requeue is published again. Processing runs in the background,
 * so every test polls the database or the log lines before asserting.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Example.Notes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using telmeRex.ServicePlatform.Messaging;

namespace telmeRex.ServicePlatform.Tests;

[Collection(ExampleHost.Name)]
public class OutboxTests(ExampleFactory factory)
{
    private const string ConsumerLog = "Example.Notes.NoteAddedConsumer";
    /// <summary>
    /// The prefix goes into note titles and so into the JSON payloads, so Payload.Contains(_prefix)
    /// finds only this test's rows.
    /// </summary>
    private readonly string _prefix = $"o{Guid.NewGuid():N}-";

    [Fact]
    public async Task Note_and_its_message_are_saved_together_and_published_once_through_the_interceptor()
    {
        var client = factory.CreateClient();
        var ids = new List<Guid>();
        foreach (var title in new[] { "a", "b" })
        {
            var response = await client.PostAsJsonAsync("/notes", new AddNoteParams(_prefix + title, 1));
            // The endpoint answers the new note's Id under "details".
            ids.Add((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("details").GetGuid());
        }

        using var scope = factory.Services.CreateScope();
        // The query is built once and re-run on every poll and assertion below.
        var outbox = scope.ServiceProvider.GetRequiredService<ExampleDbContext>().OutboxMessages.AsNoTracking().Where(m => m.Payload!.Contains(_prefix));
        await ExampleHost.WaitFor(async () => await outbox.CountAsync(m => m.ProcessedAt != null) == 2);
        await ExampleHost.WaitFor(() => Task.FromResult(factory.Logged(ConsumerLog).Count(l => l.StartsWith($"Note {_prefix}")) == 2));
        // Exactly two rows means each posted note wrote one outbox message.
        Assert.Equal(2, await outbox.CountAsync());
        // One "incoming" line per Id, checked below, shows each message reached the consumer once.
        var incoming = factory.Logged(ConsumerLog).Where(l => l.Contains(_prefix) && l.Contains("incoming")).ToList();
        Assert.Equal(2, incoming.Count);
        Assert.All(ids, id => Assert.Single(incoming, l => l.Contains(id.ToString())));
        // An EnqueuedAt left at DateTime's default would be written as 0001-01-01.
        Assert.All(incoming, l => Assert.DoesNotContain("\"EnqueuedAt\":\"0001-01-01", l));
    }

    [Fact]
    public async Task Message_that_keeps_failing_is_retried_then_moved_to_dead_letters()
    {
        // The payload "not json" makes deserialization throw JsonException on every attempt.
        var message = new OutboxMessage { Id = Guid.NewGuid(), Type = typeof(NoteAdded).AssemblyQualifiedName, Payload = "not json", CreatedAt = DateTime.UtcNow };
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
        context.OutboxMessages.Add(message);
        await context.SaveChangesAsync();

        DeadLetterMessage? dead = null;
        await ExampleHost.WaitFor(async () => (dead = await context.DeadLetterMessages.AsNoTracking().SingleOrDefaultAsync(d => d.OriginalMessageId == message.Id)) is not null);

        // Three retries are recorded, the row is gone from the outbox, and the processor logged
        // one failure line per attempt.
        Assert.Equal(3, dead!.RetryCount);
        Assert.Contains("JsonException", dead.Error);
        Assert.False(await context.OutboxMessages.AnyAsync(m => m.Id == message.Id));
        Assert.Equal(3, factory.Logged("telmeRex.ServicePlatform.Messaging.OutboxProcessor").Count(l => l.StartsWith($"Failed to publish outbox message {message.Id}")));
    }

    [Fact]
    public async Task Requeued_dead_letter_goes_back_to_the_outbox_and_is_published_again()
    {
        // The note is saved in the same SaveChanges as the dead letter, so the consumer finds it
        // when the requeued message arrives.
        var note = new Note { Id = Guid.NewGuid(), Title = _prefix, Priority = 4 };
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
        context.Notes.Add(note);
        context.DeadLetterMessages.Add(new DeadLetterMessage
        {
            Id = Guid.NewGuid(), OriginalMessageId = Guid.NewGuid(), Type = typeof(NoteAdded).AssemblyQualifiedName!, Error = "earlier failure",
            Payload = JsonSerializer.Serialize(new NoteAdded { Id = note.Id, Title = note.Title }), MovedAt = DateTime.UtcNow, Requeue = true
        });
        await context.SaveChangesAsync();

        await ExampleHost.WaitFor(() => Task.FromResult(factory.Logged(ConsumerLog).Contains($"Note {_prefix} with priority 4 was added")));
        // The dead letter row is removed once it has gone back to the outbox.
        Assert.False(await context.DeadLetterMessages.AnyAsync(d => d.Payload.Contains(_prefix)));
    }
}
