/*
 * Middleware that times each request through the rest of the pipeline. It records the request's
 * route, response status code and duration in seconds with the metrics service. The route is the
 * matched endpoint's pattern when there is one, so /users/5 and /users/7 share one route label.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace telmeRex.ServicePlatform.Metric.Middleware;

/// <summary>
/// Middleware для сбора метрик HTTP-запросов.
/// </summary>
public class PlatformHttpMetricsMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IPlatformHttpMetricsService _service;

    /// <summary>
    /// Инициализация middleware.
    /// </summary>
    /// <param name="next">Следующий middleware.</param>
    /// <param name="service">Сервис метрик.</param>
    public PlatformHttpMetricsMiddleware(RequestDelegate next, IPlatformHttpMetricsService service)
    {
        _next = next;
        _service = service;
    }

    /// <summary>
    /// Выполнить middleware.
    /// </summary>
    /// <param name="httpContext">HTTP-контекст.</param>
    public async Task Invoke(HttpContext httpContext)
    {
        var watch = Stopwatch.StartNew();

        // The endpoint and final status code are read only after the downstream pipeline has run,
        // since routing and the response are set there.
        await _next.Invoke(httpContext);

        watch.Stop();

        var route = GetRoute(httpContext);
        var statusCode = httpContext.Response.StatusCode;
        var durationSeconds = watch.Elapsed.TotalSeconds;

        _service.RecordRequest(route, statusCode, durationSeconds);
    }

    private static string GetRoute(HttpContext context)
    {
        // A matched endpoint gives its template, e.g. "users/{id}", which keeps label values few.
        // Otherwise the raw request path is used, and "unknown" when neither exists.
        if (context.GetEndpoint() is RouteEndpoint routeEndpoint)
        {
            return routeEndpoint.RoutePattern.RawText ?? "unknown";
        }

        return context.Request.Path.HasValue
            ? context.Request.Path.Value!
            : "unknown";
    }
}
