// Stand-in for Slack's incoming-webhook server: it takes what is posted to /services/{token},
// answers "ok" as Slack does, and keeps each post in Received so that a test can read it back.
using System.Collections.Concurrent;

namespace Stubs;

public static class SlackWebhookStub
{
    public const string Url = "http://localhost:5091";

    public static readonly ConcurrentQueue<(string Token, string Body)> Received = new();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(Url);
        var app = builder.Build();

        app.MapPost("/services/{**token}", async (string token, HttpRequest request) =>
        {
            Received.Enqueue((token, await new StreamReader(request.Body).ReadToEndAsync()));
            return Results.Text("ok");
        });

        return app;
    }
}
