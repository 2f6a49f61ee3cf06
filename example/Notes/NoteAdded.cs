namespace Example.Notes;

// Published through the outbox when a note is added.
public class NoteAdded
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public DateTime EnqueuedAt { get; set; }
}
