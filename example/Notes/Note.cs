using telmeRex.ServicePlatform.Models.Domain;

namespace Example.Notes;

// A business row of the example service.
public class Note : BaseAuditableEntity
{
    public string Title { get; set; } = "";
    public int Priority { get; set; }
}

public record NoteView(Guid Id, string Title, int Priority);
