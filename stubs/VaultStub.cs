// Stand-in for a HashiCorp Vault server: not Vault, only the two HTTP calls that the platform's
// VaultSharp client makes — AppRole login and reading a KV version 2 secret. The roles and secrets
// come from vault-secrets.json; a wrong role or secret id is refused, and so is a read without the
// token that the login handed out.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs;

public static class VaultStub
{
    public const string Url = "http://localhost:8200";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(Url);
        var app = builder.Build();
        var store = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vault-secrets.json")))!;
        var tokens = new ConcurrentDictionary<string, bool>();

        app.MapPost("/v1/auth/approle/login", async (HttpRequest request) =>
        {
            // The client sends its JSON as text/plain.
            var login = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var secretId = store["roles"]?[(string?)login?["role_id"] ?? ""];
            if (secretId is null || (string?)secretId != (string?)login?["secret_id"])
                return Results.Json(new { errors = new[] { "invalid role or secret ID" } }, statusCode: 400);

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Json(new { auth = new { client_token = token, accessor = token, policies = Array.Empty<string>(), lease_duration = 3600, renewable = true } });
        });

        app.MapGet("/v1/{mount}/data/{**path}", (string mount, string path, HttpRequest request) =>
        {
            // The client sends its token as a bearer token.
            if (!tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", "")))
                return Results.Json(new { errors = new[] { "permission denied" } }, statusCode: 403);

            return store["secrets"]?[$"{mount}/{path}"] is JsonObject data
                ? Results.Json(new { data = new { data, metadata = new { version = 1 } } })
                : Results.Json(new { errors = Array.Empty<string>() }, statusCode: 404);
        });

        return app;
    }
}
