/*
 * Tests the example host's web pipeline end to end. It covers JWT and Basic sign-in and the
 * service HTTP client that sends its own token. It checks that filters shape errors into the
 * {code, message, details} body and how the exception filter maps exceptions. It also covers the
 * Swagger document, headers passed through, request metrics, the Prometheus time counter and the
 * 429 from a rate limit policy. The helpers build tokens and Basic headers, and every request goes
 * through a new client from the shared factory.
 */
using System.Diagnostics.Metrics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Example.Account;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using telmeRex.ServicePlatform.Exceptions;
using telmeRex.ServicePlatform.Models.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using telmeRex.ServicePlatform.Extensions;
using telmeRex.ServicePlatform.Metric.Middleware;

using static telmeRex.ServicePlatform.Tests.ExampleHost;

namespace telmeRex.ServicePlatform.Tests;

[Collection(ExampleHost.Name)]
public class WebTests(ExampleFactory factory)
{
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// The token carries NameIdentifier "7", which /account/me returns as id 7, and empty UserId
    /// and OrganisationId. Its issuer and audience are what the host is expected to accept. It is
    /// valid from two hours before expires, so a token expiring a minute ago fails only on expiry.
    /// </summary>
    private string Token(string key, DateTime expires)
    {
        var claims = new[] { new Claim(ClaimTypes.NameIdentifier, "7"), new Claim("UserId", Guid.Empty.ToString()), new Claim("OrganisationId", Guid.Empty.ToString()) };
        // The key's ASCII bytes sign with HMAC-SHA256.
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(key)), SecurityAlgorithms.HmacSha256);
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("telmeRex.example", "http://localhost:5080/", claims, expires.AddHours(-2), expires, credentials));
    }

    /// <summary>
    /// Builds the header from "user:password" encoded as Base64.
    /// </summary>
    private static AuthenticationHeaderValue Basic(string credentials) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));

    /// <summary>
    /// A null authorization sends the request with no Authorization header.
    /// </summary>
    private async Task<HttpResponseMessage> Get(string path, AuthenticationHeaderValue? authorization = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = authorization;
        return await factory.CreateClient().SendAsync(request);
    }

    [Fact]
    public async Task Jwt_signed_with_either_key_passes_and_any_other_gets_the_platform_401()
    {
        var configuration = factory.Services.GetRequiredService<IConfiguration>();
        var later = DateTime.UtcNow.AddHours(1);

        // Tokens signed with either configured key must both be accepted.
        foreach (var key in new[] { configuration["ServicesSettings:AuthSettings:Key"]!, configuration["ServicesSettings:AuthSettings:NewKey"]! })
        {
            var me = await Get("/account/me", new("Bearer", Token(key, later)));
            Assert.Equal(7, (await Json(me)).GetProperty("details").GetProperty("id").GetInt32());
        }
        // One token is expired but signed with a good key; the other is signed with a key the host
        // doesn't know. Both must get the same exact 401 body.
        foreach (var token in new[] { Token(configuration["ServicesSettings:AuthSettings:NewKey"]!, DateTime.UtcNow.AddMinutes(-1)), Token("a-foreign-signing-key-0123456789-0123456789", later) })
        {
            var refused = await Get("/account/me", new("Bearer", token));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("""{"code":"401.0","message":"Unauthorized","details":null}""", await refused.Content.ReadAsStringAsync());
        }
        // NewKey alone isn't enough; Key is required at registration.
        var missingKey = Assert.Throws<ArgumentException>(() => new ServiceCollection().AddJwtAuthentication(Settings(("ServicesSettings:AuthSettings:NewKey", "k"))));
        Assert.Equal("ServicesSettings:AuthSettings:Key is null", missingKey.Message);
    }

    [Fact]
    public async Task Basic_credentials_are_checked_by_the_auth_service()
    {
        // The auth service stub checks the password, and the action returns the user it answers.
        var user = await Get("/account/terminal", Basic("operator:operator-pass"));
        var details = (await Json(user)).GetProperty("details");
        Assert.Equal(("operator", 7, true), (details.GetProperty("name").GetString(), details.GetProperty("id").GetInt32(), details.GetProperty("isOperator").GetBoolean()));

        var refused = await Get("/account/terminal", Basic("operator:wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task Service_client_sends_the_token_of_its_account_and_passes_the_answer_unwrapped()
    {
        // The test sends no credentials; the service client adds its own account's token on the
        // call it makes.
        var answer = await Json(await Get("/account/service-user"));

        Assert.Equal("notes-service", answer.GetProperty("details").GetProperty("name").GetString());
        var services = new ServiceCollection().AddSingleton(Settings());
        // Registration doesn't read the section, so the error only shows when the client is
        // resolved.
        services.AddServiceHttpClient<IServiceApiCore, ApiCoreClient>("Missing");
        var missing = Assert.Throws<InvalidOperationException>(() => services.BuildServiceProvider().GetRequiredService<IServiceApiCore>());
        Assert.Equal("Configuration section 'HttpClients:Missing' not found", missing.Message);
    }

    [Fact]
    public async Task Filters_turn_errors_and_bad_input_into_400_results()
    {
        var client = factory.CreateClient();

        // Well-formed JSON with an empty title reaches the action, whose own message comes back.
        var noTitle = await client.PostAsync("/notes", new StringContent("""{"title":"","priority":1}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, noTitle.StatusCode);
        Assert.Equal("""{"code":"400.0","message":"A note needs a title.","details":null}""", await noTitle.Content.ReadAsStringAsync());

        // Truncated JSON fails model binding and gets the generic validation message instead.
        var broken = await client.PostAsync("/notes", new StringContent("""{"title":""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        Assert.Equal("One or more validation errors occurred.", (await Json(broken)).GetProperty("message").GetString());
    }

    [Theory]
    [InlineData(403, "denied")]
    [InlineData(500, "Произошла непредвиденная ошибка. Попробуйте выполнить действие позже или обратитесь в поддержку")]
    public void Exception_filter_maps_each_kind_of_exception_to_its_status(int status, string message)
    {
        // Any status but 403 builds a NotFoundException. The expected result for it is 500 with a
        // fixed message, so its own text never reaches the client.
        Exception exception = status switch
        {
            403 => new AccessDeniedException("denied"),
            _ => new NotFoundException("kept from the client")
        };
        // A bare context with no filters is enough for OnException to set the status and the
        // result.
        var context = new ExceptionContext(new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor()), []) { Exception = exception };

        new ExceptionResultFilter(NullLogger<ExceptionResultFilter>.Instance).OnException(context);

        Assert.Equal(status, context.HttpContext.Response.StatusCode);
        // The filter's result is a JsonResult wrapping an ApiResult.
        Assert.Equal(message, Assert.IsType<ApiResult>(Assert.IsType<JsonResult>(context.Result).Value).Message);
    }

    [Fact]
    public async Task Swagger_document_has_both_schemes_and_the_attributed_responses()
    {
        var document = await Json(await Get("/swagger/v1/swagger.json"));

        var schemes = document.GetProperty("components").GetProperty("securitySchemes");
        Assert.True(schemes.TryGetProperty("Bearer", out _) && schemes.TryGetProperty("Basic", out _));
        var responses = document.GetProperty("paths").GetProperty("/account/me").GetProperty("get").GetProperty("responses");
        // The descriptions come from the response attributes on the action.
        Assert.Equal("The token is missing, expired or foreign", responses.GetProperty("401").GetProperty("description").GetString());
        Assert.Equal("Access to resource is forbidden.", responses.GetProperty("403").GetProperty("description").GetString());
    }

    [Fact]
    public async Task Platform_headers_reach_the_action()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/account/headers");
        // The action returns this header's value in details; without the header, details is null.
        request.Headers.Add("XXX-NL-Auto-Tests", "yes");

        Assert.Equal("yes", (await Json(await factory.CreateClient().SendAsync(request))).GetProperty("details").GetString());
        Assert.Equal(JsonValueKind.Null, (await Json(await Get("/account/headers"))).GetProperty("details").ValueKind);
    }

    [Fact]
    public async Task Requests_are_counted_by_route_and_status()
    {
        var counted = new List<(string? Route, object? Status)>();
        // Only the named counter is enabled, so other instruments don't call back.
        using var listener = new MeterListener
        {
            InstrumentPublished = (instrument, l) => { if (instrument.Name == "service_platform.http.requests") l.EnableMeasurementEvents(instrument); }
        };
        listener.SetMeasurementEventCallback<long>((_, _, tags, _) =>
        {
            var all = tags.ToArray();
            // Callbacks can arrive on request threads, so the list is locked.
            lock (counted) counted.Add(((string?)all.First(t => t.Key == "http.route").Value, all.First(t => t.Key == "http.response.status_code").Value));
        });
        listener.Start();

        await Get("/status");

        // The tuple compares the boxed tag with object.Equals, so the status tag must be an int
        // 200, not a long or a string.
        lock (counted) Assert.Contains(("/status", (object?)200), counted);
        Assert.Equal("OpenTelemetry:Otlp:Endpoint config is missing",
            Assert.Throws<ArgumentException>(() => new ServiceCollection().AddPlatformOpenTelemetry(Settings())).Message);
    }

    [Fact]
    public async Task Base_metrics_add_up_execution_time_by_path()
    {
        // The next step waits 50 ms, so two calls on "/timed" should add up to at least about 100
        // ms.
        var middleware = new BaseMetricsMiddleware(_ => Task.Delay(50));
        await middleware.Invoke(new DefaultHttpContext { Request = { Path = "/timed" } });
        await middleware.Invoke(new DefaultHttpContext { Request = { Path = "/timed" } });

        using var exported = new MemoryStream();
        // DefaultRegistry is process-wide, so the series may already hold time from other runs;
        // the upper bound of 10000 leaves room for that.
        await Prometheus.Metrics.DefaultRegistry.CollectAndExportAsTextAsync(exported);
        var series = Encoding.UTF8.GetString(exported.ToArray()).Split('\n').Where(l => l.StartsWith("service_platform_time_execution{path=\"/timed\"")).ToList();
        // The value is the last space-separated field of the single "/timed" line. The lower bound
        // of 90 allows 10 ms of slack on the two delays.
        Assert.InRange(double.Parse(Assert.Single(series).Split(' ')[^1], System.Globalization.CultureInfo.InvariantCulture), 90, 10_000);
    }

    [Fact]
    public async Task Requests_over_the_policy_limit_get_429()
    {
        var first = await Get("/account/terminal-user", Basic("operator:operator-pass"));
        var statuses = new List<HttpStatusCode> { first.StatusCode };
        // The loop stops at the first 429 or once TokenLimit + 1 requests have been made. With a
        // limit of 3, the fourth request at the latest must be the 429. The later requests carry
        // no credentials.
        while (statuses[^1] != HttpStatusCode.TooManyRequests && statuses.Count <= new AccountPolicy().TokenLimit)
            statuses.Add((await Get("/account/terminal-user")).StatusCode);

        Assert.Equal("operator", (await Json(first)).GetProperty("details").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.TooManyRequests, statuses[^1]);
    }
}
