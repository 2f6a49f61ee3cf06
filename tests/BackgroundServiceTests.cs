/*
 * Tests the platform background-service base with services started and stopped by hand. The first
 * test seeds an old note and a fresh note, runs NotesCleanupService while a listener records the
 * platform's activities, and waits for the old note to go. The second feeds FlakyService and
 * PlainFlakyService from in-memory settings with a 50 ms interval and makes their first tick
 * throw. It checks that ticks continue and that each constructor refuses configuration without its
 * section.
 */
using System.Diagnostics;
using Example.Notes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using telmeRex.ServicePlatform.BackgroundServices;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.OpenTelemetry;

namespace telmeRex.ServicePlatform.Tests;

/// <summary>
/// The collection shares one example host with the other test classes, and xUnit does not run tests
/// of one collection in parallel.
/// </summary>
[Collection(ExampleHost.Name)]
public class BackgroundServiceTests(ExampleFactory factory)
{
    [Fact]
    public async Task Cleanup_service_deletes_old_notes_in_a_tick_activity()
    {
        // Thirty-one days old, so it falls before the cut-off. The fresh note, stamped now, falls
        // after it.
        var old = new Note { Id = Guid.NewGuid(), Title = "old", CreatedAtUtc = DateTime.UtcNow.AddDays(-31) };
        var fresh = new Note { Id = Guid.NewGuid(), Title = "fresh", CreatedAtUtc = DateTime.UtcNow };
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
        context.Notes.AddRange(old, fresh);
        await context.SaveChangesAsync();
        // This query is built once and run again by each poll below and by the final assertion.
        var notes = context.Notes.AsNoTracking();
        var ticks = new List<string>();
        // Registered before the service starts so the first tick's activity is caught, and
        // disposed at the end of the test.
        using var listener = Listen(factory.Services.GetRequiredService<PlatformTelemetry>(), ticks);

        // ActivatorUtilities fills the constructor from the host's services.
        var service = ActivatorUtilities.CreateInstance<NotesCleanupService>(factory.Services);
        await service.StartAsync(default);
        await ExampleHost.WaitFor(async () => !await notes.AnyAsync(n => n.Id == old.Id));
        await service.StopAsync(default);

        Assert.True(await notes.AnyAsync(n => n.Id == fresh.Id));
        // EndsWith is used because the tick activity's name carries a prefix before the service
        // name.
        Assert.Contains(ticks, name => name.EndsWith(".NotesCleanupService.tick"));
    }

    [Fact]
    public async Task Services_go_on_after_an_exception_and_need_their_section()
    {
        // The 50 ms interval lets several ticks pass within a short wait. FailFirst sits under
        // ServiceConfig and binds to FlakyConfig, while PlainFlakyService has only an interval
        // because its non-generic base takes no service config.
        var configuration = ExampleHost.Settings(
            ("BackgroundServices:FlakyService:Interval", "00:00:00.05"),
            ("BackgroundServices:FlakyService:ServiceConfig:FailFirst", "true"),
            ("BackgroundServices:PlainFlakyService:Interval", "00:00:00.05"));
        var scopes = factory.Services.GetRequiredService<IServiceScopeFactory>();
        var telemetry = factory.Services.GetRequiredService<PlatformTelemetry>();
        var flaky = new FlakyService(configuration, telemetry, scopes);
        var plain = new PlainFlakyService(configuration, scopes);

        await flaky.StartAsync(default);
        await plain.StartAsync(default);
        // Two or more runs means a tick ran after the throwing first tick, so the exception did
        // not end either loop.
        await ExampleHost.WaitFor(() => Task.FromResult(flaky.Runs >= 2 && plain.Runs >= 2));
        await flaky.StopAsync(default);
        await plain.StopAsync(default);

        // No section at all gives NoBaseConfigForServiceException, and its message names the
        // class.
        var missing = Assert.Throws<NoBaseConfigForServiceException>(() => new PlainFlakyService(ExampleHost.Settings(), scopes));
        Assert.Equal("No config for PlainFlakyService", missing.Message);
        // A section with an interval but no ServiceConfig is refused by the generic base.
        Assert.Throws<NoSpecificServiceConfigException>(() =>
            new FlakyService(ExampleHost.Settings(("BackgroundServices:FlakyService:Interval", "00:00:01")), telemetry, scopes));
    }

    /// <summary>
    /// Listens only to the platform's ActivitySource and samples with AllData so that activities
    /// are created and reported. The lock is needed because activities start on the services'
    /// threads.
    /// </summary>
    private static ActivityListener Listen(PlatformTelemetry telemetry, List<string> names)
    {
        var listener = new ActivityListener
        {
            ShouldListenTo = source => source == telemetry.ActivitySource,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStarted = activity => { lock (names) names.Add(activity.OperationName); }
        };
        ActivitySource.AddActivityListener(listener);
        return listener;
    }

    public class FlakyConfig
    {
        public bool FailFirst { get; set; }
    }

    private class FlakyService(IConfiguration configuration, PlatformTelemetry telemetry, IServiceScopeFactory scopes)
        : BaseBackgroundService<FlakyConfig>(configuration, telemetry, scopes)
    {
        /// <summary>
        /// Incremented with Interlocked because ticks run on other threads than the test that reads
        /// the field.
        /// </summary>
        public int Runs;

        /// <summary>
        /// Increment returns the new count, so only the first call throws, and only when FailFirst
        /// is set.
        /// </summary>
        protected override Task ExecuteInternalAsync(IServiceProvider serviceProvider, CancellationToken stoppingToken) =>
            Interlocked.Increment(ref Runs) == 1 && Config.FailFirst ? throw new InvalidOperationException("first run fails") : Task.CompletedTask;
    }

    private class PlainFlakyService(IConfiguration configuration, IServiceScopeFactory scopes) : BaseBackgroundService(configuration, scopes)
    {
        public int Runs;

        /// <summary>
        /// The first call always throws, because this service has no config to switch it off.
        /// </summary>
        protected override Task ExecuteInternalAsync(IServiceProvider serviceProvider, CancellationToken stoppingToken) =>
            Interlocked.Increment(ref Runs) == 1 ? throw new InvalidOperationException("first run fails") : Task.CompletedTask;
    }
}
