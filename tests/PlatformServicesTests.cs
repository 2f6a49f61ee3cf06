/*
 * Tests the platform services wired into the example host: configuration loaded from Vault, Slack
 * webhook posts, S3 attachments on a local server, and the Redis rate limiter. Alongside these,
 * registration calls given empty settings through Settings() are expected to refuse them. Some
 * checks change process-wide state, the environment variables and Serilog's static logger, and put
 * it back afterwards for the other tests in the collection.
 */
using System.Net.Http.Json;
using Amazon.S3;
using Amazon.S3.Model;
using Example.Notes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Stubs;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Extensions;
using telmeRex.ServicePlatform.RateLimiting.Service;
using telmeRex.ServicePlatform.Vault;

using static telmeRex.ServicePlatform.Tests.ExampleHost;

namespace telmeRex.ServicePlatform.Tests;

[Collection(ExampleHost.Name)]
public class PlatformServicesTests(ExampleFactory factory)
{
    [Fact]
    public void Vault_secrets_of_both_layers_reach_the_configuration()
    {
        var configuration = factory.Services.GetRequiredService<IConfiguration>();

        // These values come from the Vault stub, which the factory's environment variables point
        // the host at.
        Assert.Equal("example", configuration["RedisSettings:InstanceName"]);
        Assert.Equal("T0000/B0000/example", configuration["SlackSetting:Token"]);
    }

    [Fact]
    public void Vault_is_skipped_when_disabled_and_refuses_a_wrong_secret()
    {
        var logged = new List<string>();
        // AddVaultConfiguration reports through Serilog's static logger, so a sink that keeps
        // rendered messages is swapped in and reset to Logger.None in the finally block.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration().WriteTo.Sink(new Collector(logged)).CreateLogger();
        var builder = new ConfigurationBuilder().AddInMemoryCollection([KeyValuePair.Create("Vault:Team", (string?)"notes")]);
        try
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Local");
            // Under "Local", only the in-memory source remains and the single "Vault disabled"
            // line is logged.
            Assert.Single(builder.AddVaultConfiguration(typeof(Program).Assembly).Sources);
            Assert.Equal(["Vault disabled"], logged);

            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
            Environment.SetEnvironmentVariable("VAULT_SECRET_ID", "wrong");
            // With a wrong secret, loading fails at Build, and the message names the path being
            // read for the Development environment.
            var refused = Assert.ThrowsAny<Exception>(() => builder.AddVaultConfiguration(typeof(Program).Assembly).Build());
            Assert.StartsWith("Failed to load Vault secrets [infrastructure/development]", refused.Message);
        }
        finally
        {
            // These variables are process-wide and were set by the factory's constructor, so they
            // are restored for the rest of the collection.
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
            Environment.SetEnvironmentVariable("VAULT_SECRET_ID", "example-secret");
            Serilog.Log.Logger = Logger.None;
        }
    }

    [Fact]
    public async Task Slack_gets_the_message_of_an_added_note()
    {
        var title = $"s{Guid.NewGuid():N}";
        (await factory.CreateClient().PostAsJsonAsync("/notes", new AddNoteParams(title, 1))).EnsureSuccessStatusCode();

        // Received collects every post the webhook stub got, across tests, so the title picks out
        // this one.
        await ExampleHost.WaitFor(() => Task.FromResult(SlackWebhookStub.Received.Any(p => p.Body.Contains(title))));
        var post = SlackWebhookStub.Received.Single(p => p.Body.Contains(title));
        Assert.Equal("T0000/B0000/example", post.Token);
        // With $$, single braces stay literal and {{title}} is interpolated. The property order is
        // part of the check.
        Assert.Equal($$"""{"channel":"#notes","username":"notes","text":"Note {{title}} was added"}""", post.Body);
        Assert.Equal("Missing SlackSetting Section", Assert.Throws<ArgumentException>(() => new ServiceCollection().AddSlack(Settings())).Message);
    }

    [Fact]
    public async Task S3_stores_and_deletes_an_attachment()
    {
        var client = factory.CreateClient();
        var id = Guid.NewGuid();
        // The client reads the server directly, to see what the endpoint stored. ForcePathStyle
        // keeps the bucket name in the path, as a localhost host name can't carry it.
        using var s3 = new AmazonS3Client("S3RVER", "S3RVER", new AmazonS3Config { ServiceURL = "http://localhost:4568", ForcePathStyle = true });

        var stored = await (await client.PutAsync($"/notes/{id}/attachment", new ByteArrayContent([1, 2, 3]))).Content.ReadAsStringAsync();
        // The object key "notes/{id}" comes back under "details" and is read from bucket
        // example-notes.
        Assert.Contains($"\"details\":\"notes/{id}\"", stored);
        using (var body = new MemoryStream())
        {
            await (await s3.GetObjectAsync("example-notes", $"notes/{id}")).ResponseStream.CopyToAsync(body);
            Assert.Equal([1, 2, 3], body.ToArray());
        }

        await client.DeleteAsync($"/notes/{id}/attachment");
        // After the delete, reading the key throws NoSuchKeyException.
        await Assert.ThrowsAsync<NoSuchKeyException>(() => s3.GetObjectAsync("example-notes", $"notes/{id}"));
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddS3(Settings()));
    }

    [Fact]
    public async Task Redis_limiter_counts_calls_in_a_window()
    {
        var limiter = factory.Services.GetRequiredService<IRateLimiterFactory>().GetLimiter("tests");
        var key = Guid.NewGuid().ToString();
        var window = TimeSpan.FromSeconds(1);

        // With a limit of 2 per 1 s window, two calls pass and the third throws, giving a
        // RetryAfter between 1 ms and the window.
        await limiter.AcquireAsync(key, 2, window);
        await limiter.AcquireAsync(key, 2, window);
        var exceeded = await Assert.ThrowsAsync<RateLimitExceededException>(() => limiter.AcquireAsync(key, 2, window));
        Assert.InRange(exceeded.RetryAfter, TimeSpan.FromMilliseconds(1), window);
        // Waiting RetryAfter plus 50 ms lets the window move on, so the next call passes.
        await Task.Delay(exceeded.RetryAfter + TimeSpan.FromMilliseconds(50));
        await limiter.AcquireAsync(key, 2, window);
        // A whitespace-only key is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => limiter.AcquireAsync(" ", 2, window));
    }

    [Fact]
    public async Task Redis_limiter_reports_an_unreachable_server()
    {
        // abortConnect=false lets the provider build without a server, and connectTimeout=200
        // keeps the failure quick. The limiter is expected to report it as
        // RateLimiterUnavailableException.
        var services = new ServiceCollection().AddLogging()
            .AddRedisRateLimiter(Settings(("RedisSettings:ConnectionString", "localhost:1,abortConnect=false,connectTimeout=200")));
        await using var provider = services.BuildServiceProvider();
        var limiter = provider.GetRequiredService<IRateLimiterFactory>().GetLimiter("tests");

        await Assert.ThrowsAsync<RateLimiterUnavailableException>(() => limiter.AcquireAsync("key", 1, TimeSpan.FromSeconds(1)));
    }

    private class Collector(List<string> logged) : ILogEventSink
    {
        /// <summary>
        /// RenderMessage fills the template's properties into the text, giving lines such as "Vault
        /// disabled".
        /// </summary>
        public void Emit(LogEvent logEvent) => logged.Add(logEvent.RenderMessage());
    }
}
