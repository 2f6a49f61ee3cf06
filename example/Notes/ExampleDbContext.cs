/*
 * Maps notes and worker settings on top of the platform's messaging context and seeds the schedule
 * row that the report worker runs on.
 */
using Microsoft.EntityFrameworkCore;
using telmeRex.ServicePlatform.Messaging;
using telmeRex.ServicePlatform.Models.Domain.Entities;

namespace Example.Notes;

// The service's one context: its notes, its worker settings and the platform's outbox tables.
public class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : MessagingDbContext(options)
{
    public DbSet<Note> Notes => Set<Note>();
    public DbSet<WorkerSetting> WorkerSettings => Set<WorkerSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Called first so the model keeps the tables that the messaging base configures.
        base.OnModelCreating(modelBuilder);
        // Seed data needs a fixed key. Name must equal NotesReportWorker.WorkerName for the
        // worker's setting to match, and the cron fires each minute.
        modelBuilder.Entity<WorkerSetting>().HasData(new WorkerSetting
        {
            Id = new Guid("6f1d2c1e-0000-4000-8000-000000000001"),
            Name = NotesReportWorker.WorkerName,
            IsEnabled = true,
            CronPeriodInterval = "* * * * *"
        });
    }
}
