/*
 * ASP.NET Core middleware that lets the rest of the pipeline run, then counts each request by path
 * and status code and adds its elapsed milliseconds to a per-path Prometheus counter.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Prometheus;

namespace telmeRex.ServicePlatform.Metric.Middleware
{
    public class BaseMetricsMiddleware
    {
        private readonly RequestDelegate _next;

        private readonly Counter counterStatus;
        private readonly Counter counterTime;

        public BaseMetricsMiddleware(RequestDelegate next)
        {
            counterStatus = Prometheus.Metrics.CreateCounter("service_platform_status_request", "HTTP service platform", new CounterConfiguration { LabelNames = ["path", "status"] });
            counterTime = Prometheus.Metrics.CreateCounter("service_platform_time_execution", "HTTP service platform", new CounterConfiguration { LabelNames = ["path"] });

            _next = next;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            var watch = new Stopwatch();
            watch.Start();
            // Metrics are recorded only after this returns, so the status is the final one set
            // downstream; if it throws, neither counter changes.
            await _next(httpContext);

            counterStatus.Labels(httpContext.Request.Path.Value!, httpContext.Response.StatusCode.ToString()).Inc();
            watch.Stop();
            // The sum of milliseconds divided by the summed status counts gives an average:
            // requests to /a taking 10, 20 and 30 ms yield 60 over 3, or 20 ms.
            counterTime.Labels(httpContext.Request.Path.Value!).Inc(watch.ElapsedMilliseconds);
        }
    }
}
