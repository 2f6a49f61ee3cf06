/*
 * Turns each finished HTTP request into two measurements on the given Meter: a request count and a
 * duration in seconds. Both carry route and status code tags, so they can be broken down per
 * endpoint and outcome.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace telmeRex.ServicePlatform.Metric;

internal sealed class PlatformHttpMetricsService : IPlatformHttpMetricsService, IMetricsService
{
    private readonly Counter<long> _requests;
    private readonly Histogram<double> _duration;

    public PlatformHttpMetricsService(Meter meter)
    {
        _requests = meter.CreateCounter<long>(
            "service_platform.http.requests",
            description: "HTTP requests handled by the service");
        _duration = meter.CreateHistogram<double>(
            "service_platform.http.request.duration",
            unit: "s",
            description: "HTTP request duration");
    }

    public void RecordRequest(string route, int statusCode, double durationSeconds)
    {
        var tags = new TagList
        {
            { "http.route", route },
            { "http.response.status_code", statusCode }
        };

        // Both instruments get the same tag set, so counts and durations line up for the same
        // route and status.
        _requests.Add(1, tags);
        _duration.Record(durationSeconds, tags);
    }
}
