/*
 * Stamps audit times and saves at once on add and update; the other repository calls come from
 * BaseRepository.
 */
using telmeRex.ServicePlatform.Models.Infrastructure.Repositories;

namespace Example.Notes;

public class NoteRepository(ExampleDbContext context) : BaseRepository<Note>(context)
{
    public override async Task<Note> AddAsync(Note entity, CancellationToken cancellationToken = default)
    {
        // Overwrites any CreatedAtUtc the caller set.
        entity.CreatedAtUtc = DateTime.UtcNow;
        context.Notes.Add(entity);
        await context.SaveChangesAsync(cancellationToken);
        return entity;
    }

    public override async Task UpdateAsync(Note entity, CancellationToken cancellationToken = default)
    {
        entity.UpdatedAtUtc = DateTime.UtcNow;
        // Update marks every column modified, so a detached note is written whole.
        context.Notes.Update(entity);
        await context.SaveChangesAsync(cancellationToken);
    }
}
