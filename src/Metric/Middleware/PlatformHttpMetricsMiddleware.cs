/*
 * Times each request through the rest of the pipeline, then passes the route, status code and
 * elapsed seconds to the metrics service. The route is the matched endpoint's route template if
 * there is one, otherwise the raw request path, otherwise "unknown".
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace telmeRex.ServicePlatform.Metric.Middleware;

public class PlatformHttpMetricsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IPlatformHttpMetricsService _service;

    public PlatformHttpMetricsMiddleware(
        RequestDelegate next,
        IPlatformHttpMetricsService service)
    {
        _next = next;
        _service = service;
    }

    public async Task Invoke(HttpContext httpContext)
    {
        var watch = Stopwatch.StartNew();

        // If a later component throws, the exception leaves this method here and nothing is
        // recorded for that request.
        await _next(httpContext);

        watch.Stop();

        var route = GetRoute(httpContext);

        _service.RecordRequest(
            route,
            httpContext.Response.StatusCode,
            watch.Elapsed.TotalSeconds);
    }

    private static string GetRoute(HttpContext context)
    {
        var endpoint = context.GetEndpoint();

        if (endpoint is RouteEndpoint routeEndpoint)
        {
            // A template such as "orders/{id}" gives one tag value for every id, where raw paths
            // would give one tag value per distinct id.
            return routeEndpoint.RoutePattern.RawText ?? "unknown";
        }

        return context.Request.Path.HasValue
            ? context.Request.Path.Value!
            : "unknown";
    }
}
