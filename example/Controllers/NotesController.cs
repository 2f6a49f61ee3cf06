using Example.Notes;
using Microsoft.AspNetCore.Mvc;
using telmeRex.ServicePlatform.Data;
using telmeRex.ServicePlatform.Models.Domain;

namespace Example.Controllers;

[ApiController]
[Route("notes")]
public class NotesController(IAtomicDbAccess<ExampleDbContext> db) : PlatformControllerBase
{
    [HttpPost]
    public async Task<ObjectResult> Add(AddNoteParams note, CancellationToken cancellationToken) =>
        Ok(await db.ExecuteAsync<IAddNote, AddNoteParams, Guid>(note, cancellationToken));

    [HttpGet]
    public async Task<ObjectResult> List(string prefix, int minPriority, [FromQuery] PaginationModel page, CancellationToken cancellationToken) =>
        Ok(await db.PagedAsync(new NotesQuery(prefix, minPriority), page, cancellationToken));
}
