/*
 * Tests messaging against the shared example host and a RabbitMQ broker on localhost. Notes are
 * published as NoteAdded messages and checked through the consumer's log lines. A failing message
 * is caught as a fault on the broker, and its retry gaps are measured from the timestamps the
 * factory records on every log line. The health endpoint is checked, then a separate host aimed at
 * a port with no broker. The last test checks that registration refuses a missing host setting.
 */
using System.Text;
using Example.Notes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using telmeRex.ServicePlatform.Extensions;
using telmeRex.ServicePlatform.Models.Messaging;

namespace telmeRex.ServicePlatform.Tests;

[Collection(ExampleHost.Name)]
public class MessagingTests(ExampleFactory factory)
{
    private const string ConsumerLog = "Example.Notes.NoteAddedConsumer";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own prefix, e.g. "m" plus 32
    /// hex digits and a dash. Only lines carrying it are counted, which keeps other tests' log
    /// lines out.
    /// </summary>
    private readonly string _prefix = $"m{Guid.NewGuid():N}-";

    [Fact]
    public async Task Consumer_receives_both_published_messages()
    {
        using var scope = factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
        // NoteAdded carries only Id and Title, so the priorities 1 and 2 in the expected log lines
        // can only come from these saved rows. This is why they are saved before anything is
        // published.
        var notes = new[] { new Note { Id = Guid.NewGuid(), Title = _prefix + "a", Priority = 1 }, new Note { Id = Guid.NewGuid(), Title = _prefix + "b", Priority = 2 } };
        context.Notes.AddRange(notes);
        await context.SaveChangesAsync();

        var bus = scope.ServiceProvider.GetRequiredService<IMessageBus>();
        foreach (var note in notes)
            await bus.Publish(new NoteAdded { Id = note.Id, Title = note.Title });

        // Waits for exactly two lines with this test's prefix, then checks that each note got its
        // own line.
        await ExampleHost.WaitFor(() => Task.FromResult(factory.Logged(ConsumerLog).Count(l => l.StartsWith($"Note {_prefix}")) == 2));
        Assert.Contains($"Note {_prefix}a with priority 1 was added", factory.Logged(ConsumerLog));
        Assert.Contains($"Note {_prefix}b with priority 2 was added", factory.Logged(ConsumerLog));
    }

    [Fact]
    public async Task Failing_message_is_retried_on_the_configured_delays_then_faulted()
    {
        await using var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // Declaring the exchange here lets the probe queue be bound before the failure happens.
        // The type and durability must match any existing declaration, or RabbitMQ refuses it.
        const string faultExchange = "MassTransit:Fault--Example.Notes:NoteAdded--";
        await channel.ExchangeDeclareAsync(faultExchange, ExchangeType.Fanout, durable: true);
        // A server-named queue; its empty routing key doesn't matter, because a fanout exchange
        // ignores routing keys.
        var faults = (await channel.QueueDeclareAsync()).QueueName;
        await channel.QueueBindAsync(faults, faultExchange, "");
        // Failure lines from earlier tests stay in the shared log. Their count is skipped below,
        // which works because Logs keeps lines in arrival order.
        var failuresBefore = factory.Logged(ConsumerLog).Count(l => l.EndsWith("processing failed."));

        // No note has this Id, so the consumer fails on every attempt.
        var missing = Guid.NewGuid();
        using (var scope = factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IMessageBus>().Publish(new NoteAdded { Id = missing, Title = _prefix });

        BasicGetResult? fault = null;
        // BasicGetAsync returns null while the queue is empty, so this polls until the fault
        // arrives; autoAck removes it from the queue.
        await ExampleHost.WaitFor(async () => (fault = await channel.BasicGetAsync(faults, autoAck: true)) is not null);
        var body = Encoding.UTF8.GetString(fault!.Body.Span);
        Assert.Contains("urn:message:MassTransit:Fault[[Example.Notes:NoteAdded]]", body);
        Assert.Contains(missing.ToString(), body);
        // Three new failure lines means one first attempt plus two retries.
        var failures = factory.Logs.Where(l => l.Category == ConsumerLog && l.Text.EndsWith("processing failed.")).Skip(failuresBefore).Select(l => l.At).ToList();
        Assert.Equal(3, failures.Count);
        // The gaps check retries about 1 s and then 2 s apart. Each range allows 0.1 s early and
        // 0.9 s late.
        Assert.InRange((failures[1] - failures[0]).TotalSeconds, 0.9, 1.9);
        Assert.InRange((failures[2] - failures[1]).TotalSeconds, 1.9, 2.9);
    }

    [Fact]
    public async Task Health_check_is_healthy_when_the_bus_is_ready_and_unhealthy_without_a_broker()
    {
        var client = factory.CreateClient();
        // The endpoint may fail until the bus is ready, so the test waits for a success before
        // reading the body.
        await ExampleHost.WaitFor(async () => (await client.GetAsync("/healthcheck")).IsSuccessStatusCode);
        Assert.Equal("Healthy", await client.GetStringAsync("/healthcheck"));

        // A bare host with only the RabbitMQ registration, pointed at port 1 where no broker
        // listens.
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["RabbitMQ:Host"] = "localhost", ["RabbitMQ:Port"] = "1" });
        builder.Services.AddRabbitMq(builder.Configuration);
        using var host = builder.Build();
        await host.StartAsync();
        var health = await host.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        using var scope = host.Services.CreateScope();
        // With no broker, the publish can only end when the 300 ms token cancels. ThrowsAnyAsync
        // also accepts derived types such as TaskCanceledException.
        var waiting = scope.ServiceProvider.GetRequiredService<IMessageBus>().Publish(new NoteAdded(), new CancellationTokenSource(300).Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        await host.StopAsync();

        Assert.Equal(HealthStatus.Unhealthy, health.Status);
    }

    [Fact]
    public void Missing_host_is_refused_at_registration()
    {
        // Settings() with no pairs gives an empty configuration.
        var error = Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddRabbitMq(ExampleHost.Settings()));
        Assert.Equal("RabbitMQ:Host config is missing", error.Message);
    }
}
