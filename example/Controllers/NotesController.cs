/*
 * Serves the notes endpoints. Adding and paged listing run through the atomic data access with the
 * note operation and query types, and attachments are stored in S3 and deleted there under a key
 * built from the note id.
 */
using Example.Notes;
using Microsoft.AspNetCore.Mvc;
using telmeRex.ServicePlatform.Data;
using telmeRex.ServicePlatform.Models.Domain;
using telmeRex.ServicePlatform.RateLimiting.Service;
using telmeRex.ServicePlatform.S3.Service;

namespace Example.Controllers;

[ApiController]
[Route("notes")]
public class NotesController(IAtomicDbAccess<ExampleDbContext> db) : PlatformControllerBase
{
    // Each client may add 100 notes a minute.
    [HttpPost]
    public async Task<ObjectResult> Add(AddNoteParams note, [FromServices] IRateLimiterFactory limiters, CancellationToken cancellationToken)
    {
        // The limiter is keyed by the caller's IP address. Every request without a remote address
        // shares the single "unknown" key, and so shares one budget.
        await limiters.GetLimiter("notes").AcquireAsync(HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown", 100, TimeSpan.FromMinutes(1), cancellationToken);
        // The operation is picked by its interface, IAddNote, and the Guid of the new note is
        // returned.
        return Ok(await db.ExecuteAsync<IAddNote, AddNoteParams, Guid>(note, cancellationToken));
    }

    /// <summary>
    /// prefix and minPriority come from the query string, and pageNumber and pageSize bind into the
    /// PaginationModel.
    /// </summary>
    [HttpGet]
    public async Task<ObjectResult> List(string prefix, int minPriority, [FromQuery] PaginationModel page, CancellationToken cancellationToken) =>
        Ok(await db.PagedAsync(new NotesQuery(prefix, minPriority), page, cancellationToken));

    // Stores the request body in S3 as the note's attachment.
    [HttpPut("{id:guid}/attachment")]
    public async Task<ObjectResult> Attach(Guid id, [FromServices] IS3Service s3)
    {
        // The whole body is buffered in memory because UploadFileAsync takes a byte array, so an
        // empty body gives an empty array.
        using var body = new MemoryStream();
        await Request.Body.CopyToAsync(body);
        return Ok(await s3.UploadFileAsync(body.ToArray(), $"notes/{id}"));
    }

    [HttpDelete("{id:guid}/attachment")]
    public async Task<ObjectResult> Detach(Guid id, [FromServices] IS3Service s3)
    {
        // Uses the same notes/{id} key that Attach writes.
        await s3.DeleteFileAsync($"notes/{id}");
        return NoContent();
    }
}
