using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Stubs;
using Wolverine;

namespace telmeRex.ServicePlatform.Tests;

// One example host for all tests that use it, so they share its database and queues one at a time.
[CollectionDefinition(Name)]
public class ExampleHost : ICollectionFixture<ExampleFactory>
{
    public const string Name = "example host";

    // Configuration made of the given keys and values only.
    public static IConfiguration Settings(params (string Key, string Value)[] settings) =>
        new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, (string?)s.Value))).Build();

    // Polls until the condition holds, or fails after twenty seconds.
    public static async Task WaitFor(Func<Task<bool>> condition)
    {
        for (var tries = 0; !await condition(); tries++)
        {
            Assert.True(tries < 200, "condition not met in time");
            await Task.Delay(100);
        }
    }
}

// The example host, with its log lines kept for the tests to read.
public class ExampleFactory : WebApplicationFactory<Program>
{
    public readonly ConcurrentQueue<(DateTime At, string Category, string Text)> Logs = new();

    // The example's launch settings and its outside servers that stand-ins replace, as a developer runs them.
    public ExampleFactory()
    {
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        Environment.SetEnvironmentVariable("VAULT_ADDRESS", VaultStub.Url);
        Environment.SetEnvironmentVariable("VAULT_ROLE_ID", "example-role");
        Environment.SetEnvironmentVariable("VAULT_SECRET_ID", "example-secret");
        VaultStub.Create([]).StartAsync().GetAwaiter().GetResult();
        SlackWebhookStub.Create([]).StartAsync().GetAwaiter().GetResult();
        AuthServiceStub.Create([]).StartAsync().GetAwaiter().GetResult();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureLogging(logging => logging.AddProvider(new Collector(this)).AddFilter<Collector>("Example", LogLevel.Trace)).ConfigureTestServices(services =>
            // Under the test runner the entry assembly is the runner's, not the one with the generated handlers.
            services.ConfigureWolverine(options => options.ApplicationAssembly = typeof(Program).Assembly));

    public IEnumerable<string> Logged(string category) => Logs.Where(l => l.Category == category).Select(l => l.Text);

    private class Collector(ExampleFactory factory) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Recorder(factory, categoryName);
        public void Dispose() { }
    }

    private class Recorder(ExampleFactory factory, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            factory.Logs.Enqueue((DateTime.UtcNow, category, formatter(state, exception)));
    }
}
