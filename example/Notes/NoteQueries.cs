using telmeRex.ServicePlatform.Data;

namespace Example.Notes;

// Notes whose title starts with a prefix and whose priority is at least a minimum, most urgent first.
public class NotesQuery(string prefix, int minPriority) : DbQuery<ExampleDbContext, Note, NoteView>
{
    public override Func<ExampleDbContext, IQueryable<Note>> Source => context => context.Notes;

    public override ISpecification<Note> Specification =>
        Filter(n => n.Title.StartsWith(prefix)).And(Filter(n => n.Priority < minPriority).Not());

    public override Func<IQueryable<Note>, IOrderedQueryable<Note>> EntityOrder =>
        OrderEntities(n => n.Priority, descending: true).Then(n => n.Title);

    public override IProjection<Note, NoteView> Projection => Project(n => new NoteView(n.Id, n.Title, n.Priority));
}
