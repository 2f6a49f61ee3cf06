/*
 * Runs data, query, repository and worker tests against the example host and its database. Rows
 * stay in the database between tests and runs, so each test tags its titles and worker names with
 * its own prefix. Queries filtered by that prefix then see only that test's rows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Example.Notes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using telmeRex.ServicePlatform.Data;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Models.Domain;
using telmeRex.ServicePlatform.Models.Domain.Entities;
using telmeRex.ServicePlatform.Models.Enums;
using telmeRex.ServicePlatform.Worker;

namespace telmeRex.ServicePlatform.Tests;

[Collection(ExampleHost.Name)]
public class DataTests(ExampleFactory factory)
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own prefix.
    /// </summary>
    private readonly string _prefix = $"t{Guid.NewGuid():N}-";

    [Fact]
    public async Task Operations_commit_together_and_roll_back_together()
    {
        using var scope = factory.Services.CreateScope();
        // IAtomicDbAccess is resolved from a scope because its context is scoped.
        var db = scope.ServiceProvider.GetRequiredService<IAtomicDbAccess<ExampleDbContext>>();

        // Both notes are stored, because every item has a title.
        await db.ExecuteAsync<IAddNotes, IReadOnlyList<AddNoteParams>>([new(_prefix + "a", 1), new(_prefix + "b", 1)]);
        // "c" is staged and then the empty title throws a 400 ApiException in AddNote. Since
        // AddNotes requires a transaction, "c" is rolled back too.
        var failure = await Assert.ThrowsAsync<ApiException>(() =>
            db.ExecuteAsync<IAddNotes, IReadOnlyList<AddNoteParams>>([new(_prefix + "c", 1), new("", 1)]));

        Assert.Equal(HttpStatusCode.BadRequest, failure.ApiCode);
        // minPriority 0 keeps both notes of priority 1, and ordering by title gives a then b. The
        // absence of c proves the rollback.
        Assert.Equal([_prefix + "a", _prefix + "b"], (await db.ListAsync(new NotesQuery(_prefix, 0))).Select(n => n.Title));
    }

    [Fact]
    public async Task Query_filters_orders_projects_pages_and_scrolls()
    {
        // The notes go in through HTTP so that the controller and its rate limiter are exercised.
        // Four posts stay well below 100 a minute.
        var client = factory.CreateClient();
        foreach (var (title, priority) in new[] { ("a", 1), ("b", 3), ("c", 3), ("d", 0) })
            (await client.PostAsJsonAsync("/notes", new AddNoteParams(_prefix + title, priority))).EnsureSuccessStatusCode();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAtomicDbAccess<ExampleDbContext>>();
        // minPriority 1 keeps a, b and c and drops d with priority 0, because the filter negates
        // Priority < 1.
        var query = new NotesQuery(_prefix, 1);

        // b and c have priority 3 and come first, with the tie broken by title, then a with
        // priority 1. The prefix is cut off before comparing.
        Assert.Equal(["b", "c", "a"], (await db.ListAsync(query)).Select(n => n.Title[_prefix.Length..]));
        // A limit of 2 takes the first two rows in that order.
        Assert.Equal(["b", "c"], (await db.ListAsync(query, 2)).Select(n => n.Title[_prefix.Length..]));
        // Page 2 of size 2 over three rows holds one row, a, while TotalCount still counts all
        // three.
        var paged = await db.PagedAsync(query, new PaginationModel { PageNumber = 2, PageSize = 2 });
        Assert.Equal((3, "a"), (paged.TotalCount, Assert.Single(paged.Items).Title[_prefix.Length..]));
        // Page 1 leaves a third row, so there is a next page. Page 2 holds the last row, so there
        // is none.
        Assert.True((await db.ScrollAsync(query, new PaginationModel { PageNumber = 1, PageSize = 2 })).HasNextPage);
        Assert.False((await db.ScrollAsync(query, new PaginationModel { PageNumber = 2, PageSize = 2 })).HasNextPage);

        var page = await client.GetStringAsync($"/notes?prefix={_prefix}&minPriority=1&pageNumber=1&pageSize=2");
        // The HTTP response serializes the total in camelCase.
        Assert.Contains("\"totalCount\":3", page);
    }

    [Fact]
    public async Task Repository_writes_audit_fields_and_pages()
    {
        Note note;
        // The second scope has a new context, so GetByIdAsync reads from the database rather than
        // returning the note tracked by the first context.
        using (var scope = factory.Services.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<NoteRepository>();
            // CreatedAtUtc is left unset here; AddAsync stamps it.
            note = await repository.AddAsync(new Note { Id = Guid.NewGuid(), Title = _prefix });
            note.Priority = 7;
            await repository.UpdateAsync(note);
        }

        using (var scope = factory.Services.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<NoteRepository>();
            var stored = await repository.GetByIdAsync(note.Id);
            // Priority 7 shows the update was saved, and the audit checks show both stamps were
            // written.
            Assert.Equal(7, stored!.Priority);
            Assert.NotEqual(default, stored.CreatedAtUtc);
            Assert.NotNull(stored.UpdatedAtUtc);

            // The count covers every note in the table, including other tests' notes, and it is at
            // least one because this note exists.
            var total = await repository.CountAsync();
            // A page size equal to the count puts every note on page 1.
            var first = await PaginatedList<Note>.CreateAsync(repository, 1, total);
            Assert.Equal((total, 1, false), (first.Items.Count, first.TotalPages, first.HasNextPage));
            // Page 2 lies past the end: it is empty, still reports the full count, and has a
            // previous page but no next one.
            var past = await PaginatedList<Note>.CreateAsync(repository, 2, total);
            Assert.Equal((0, total, true, false), (past.Items.Count, past.TotalCount, past.HasPreviousPage, past.HasNextPage));

            await repository.DeleteAsync(stored);
            Assert.Null(await repository.GetByIdAsync(note.Id));
        }
    }

    [Fact]
    public async Task Example_worker_runs_on_its_setting_and_records_the_run()
    {
        // The start time of the process, so a LastStartTime left by an earlier run cannot satisfy
        // the wait.
        var processStart = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        await ExampleHost.WaitFor(async () =>
        {
            using var scope = factory.Services.CreateScope();
            // SingleAsync by name expects exactly the one seeded row.
            var setting = await scope.ServiceProvider.GetRequiredService<ExampleDbContext>().WorkerSettings.AsNoTracking()
                .SingleAsync(s => s.Name == NotesReportWorker.WorkerName);
            // ReadyForNewTask together with a fresh start time shows the worker ran under this row
            // and finished.
            return setting.Status == WorkerStatus.ReadyForNewTask && setting.LastStartTime > processStart;
        });
    }

    [Fact]
    public async Task Worker_skips_a_disabled_setting_and_retries_after_an_error()
    {
        // A once-a-year schedule; the two runs awaited below are the failing first run and its
        // retry.
        const string yearly = "0 0 1 1 *";
        // IsEnabled keeps its default. The assertions expect no run, status NotStarted and no
        // start time for this row.
        var disabled = new WorkerSetting { Id = Guid.NewGuid(), Name = _prefix + "off", CronPeriodInterval = yearly, Status = WorkerStatus.ReadyForNewTask };
        var failing = new WorkerSetting { Id = Guid.NewGuid(), Name = _prefix + "fails", CronPeriodInterval = yearly, IsEnabled = true };
        using (var scope = factory.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
            context.WorkerSettings.AddRange(disabled, failing);
            await context.SaveChangesAsync();
        }
        // Each worker's name matches only its own row, through the test's prefix.
        var idle = new ProbeWorker(factory.Services, disabled.Name, failFirst: false);
        var flaky = new ProbeWorker(factory.Services, failing.Name, failFirst: true);

        await idle.StartAsync(default);
        await flaky.StartAsync(default);
        // Waits for the failing run and the retry that follows ErrorDelay.
        await ExampleHost.WaitFor(() => Task.FromResult(flaky.Runs == 2));
        await idle.StopAsync(default);
        await flaky.StopAsync(default);

        using (var scope = factory.Services.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ExampleDbContext>().WorkerSettings.AsNoTracking();
            var off = await settings.SingleAsync(s => s.Id == disabled.Id);
            Assert.Equal((0, WorkerStatus.NotStarted, null), (idle.Runs, off.Status, off.LastStartTime));
            // Once the retry succeeds, the failing row is back to ReadyForNewTask.
            Assert.Equal(WorkerStatus.ReadyForNewTask, (await settings.SingleAsync(s => s.Id == failing.Id)).Status);
        }
    }

    /// <summary>
    /// A BaseWorker with a given setting name that counts its runs and can fail the first one.
    /// </summary>
    private class ProbeWorker : BaseWorker
    {
        private readonly string _name;
        private readonly bool _failFirst;
        public int Runs;

        public ProbeWorker(IServiceProvider serviceProvider, string name, bool failFirst) : base(serviceProvider, NullLogger.Instance)
        {
            (_name, _failFirst) = (name, failFirst);
            // Shortened to 100 ms so the retry after the first failure falls within the test's
            // wait.
            ErrorDelay = TimeSpan.FromMilliseconds(100);
        }

        protected override string Name => _name;

        /// <summary>
        /// Increment returns the new count, so only the first run throws, and only when failFirst
        /// is set.
        /// </summary>
        protected override Task ExecuteExternalAsync(AsyncServiceScope scope, CancellationToken stoppingToken) =>
            Interlocked.Increment(ref Runs) == 1 && _failFirst ? throw new InvalidOperationException("first run fails") : Task.CompletedTask;
    }
}
