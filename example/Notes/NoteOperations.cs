/*
 * Defines the note-adding operations run through IAtomicDbAccess. AddNote stages one note and its
 * NoteAdded message on the context without saving, and AddNotes calls AddNote for each item
 * through the same access inside one transaction.
 */
using telmeRex.ServicePlatform.Data;
using telmeRex.ServicePlatform.Exceptions;

namespace Example.Notes;

public record AddNoteParams(string Title, int Priority);

public interface IAddNote : IOperation<AddNoteParams, Guid>;

public class AddNote : IAddNote, IDbOperation<ExampleDbContext, AddNoteParams, Guid>
{
    public Task<Guid> ExecuteAsync(ExampleDbContext context, AddNoteParams @params, CancellationToken cancellationToken)
    {
        // Checked before anything is added to the context, so a rejected title leaves nothing
        // pending. Whitespace-only titles are rejected too, while Priority accepts any int.
        if (string.IsNullOrWhiteSpace(@params.Title))
            throw new ApiException("A note needs a title.", apiCode: System.Net.HttpStatusCode.BadRequest);

        // The id is made here rather than by the database so that the message below can carry it
        // before anything is saved.
        var note = new Note { Id = Guid.NewGuid(), Title = @params.Title, Priority = @params.Priority, CreatedAtUtc = DateTime.UtcNow };
        context.Notes.Add(note);
        // Saved in the same SaveChanges as the note, and published later by the outbox processor.
        context.EnqueueMessage(new NoteAdded { Id = note.Id, Title = note.Title });
        // Returns before any save; the rows are written when the caller's SaveChanges runs.
        return Task.FromResult(note.Id);
    }
}

// Adds several notes in one transaction: every note is stored, or none.
public interface IAddNotes : IOperation<IReadOnlyList<AddNoteParams>>;

public class AddNotes(IAtomicDbAccess<ExampleDbContext> db) : IAddNotes, IDbOperation<ExampleDbContext, IReadOnlyList<AddNoteParams>>
{
    public bool RequiresTransaction => true;

    public async Task ExecuteAsync(ExampleDbContext context, IReadOnlyList<AddNoteParams> @params, CancellationToken cancellationToken)
    {
        // Items run in list order, so a bad item throws after earlier ones were staged, and the
        // transaction drops them all. An empty list adds nothing.
        foreach (var note in @params)
            await db.ExecuteAsync<IAddNote, AddNoteParams, Guid>(note, cancellationToken);
    }
}
