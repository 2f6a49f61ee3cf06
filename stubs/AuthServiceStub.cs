// Stand-in for the auth service (the "ApiCore" that BasicAuthService and AuthDataProvider call):
// not that service, only the calls that the platform makes. It checks a user name and password
// against the users below and answers in the platform's ApiResult envelope:
// POST /auth/terminal gives the user (Basic authentication), POST /auth/token gives an access token
// (service-to-service), and GET /users/me gives the user of a bearer token or of Basic credentials.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public static class AuthServiceStub
{
    public const string Url = "http://localhost:5090";

    private record User(string Password, int Id, string Name, string Roles, Guid NewId, Guid NewClientId);

    private static readonly Dictionary<string, User> Users = new()
    {
        ["operator"] = new("operator-pass", 7, "operator", "notes.read,notes.write", new Guid("7a000000-0000-4000-8000-000000000007"), new Guid("c1000000-0000-4000-8000-000000000001")),
        ["notes-service"] = new("service-pass", 8, "notes-service", "service", new Guid("7a000000-0000-4000-8000-000000000008"), new Guid("c1000000-0000-4000-8000-000000000001")),
    };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseUrls(Url);
        var app = builder.Build();
        var tokens = new ConcurrentDictionary<string, string>();

        User? Check(string? username, string? password) =>
            username is not null && Users.TryGetValue(username, out var user) && user.Password == password ? user : null;

        object Envelope(object details) => new { code = "200.0", message = "OK", details };

        object Describe(User user) => new { id = user.Id, name = user.Name, roles = user.Roles, newId = user.NewId, newClientId = user.NewClientId };

        IResult Refused() => Results.Json(new { code = "401", message = "Invalid user name or password", details = (object?)null }, statusCode: 401);

        app.MapPost("/auth/terminal", async (HttpRequest request) =>
        {
            var login = await request.ReadFromJsonAsync<JsonObject>();
            var user = Check((string?)login?["username"], (string?)login?["password"]);
            return user is null ? Refused() : Results.Json(Envelope(Describe(user)));
        });

        app.MapPost("/auth/token", async (HttpRequest request) =>
        {
            var login = await request.ReadFromJsonAsync<JsonObject>();
            var user = Check((string?)login?["username"], (string?)login?["password"]);
            if (user is null) return Refused();

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user.Name;
            return Results.Json(Envelope(new { access_token = token, refresh_token = Guid.NewGuid().ToString("N"), username = user.Name }));
        });

        app.MapGet("/users/me", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            User? user = null;
            if (header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var name))
                user = Users[name];
            else if (header.StartsWith("Basic "))
            {
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
                user = Check(credentials[0], credentials.ElementAtOrDefault(1));
            }
            return user is null ? Refused() : Results.Json(Envelope(Describe(user)));
        });

        return app;
    }
}
