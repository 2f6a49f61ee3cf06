using System.Diagnostics.Metrics;

namespace telmeRex.ServicePlatform.Metric;

/// <summary>
/// Встроенный сервис метрик HTTP-запросов.
/// </summary>
internal sealed class PlatformHttpMetricsService : IPlatformHttpMetricsService
{
    private readonly Counter<long> _requests;
    private readonly Histogram<double> _duration;

    /// <summary>
    /// Инициализация встроенных метрик платформы.
    /// </summary>
    /// <param name="meter">Meter платформы.</param>
    public PlatformHttpMetricsService(Meter meter)
    {
        // Instruments are created once per service instance; the names and the seconds unit are
        // what dashboards query on.
        _requests = meter.CreateCounter<long>(
            "service_platform.http.requests",
            description: "HTTP requests handled by the service");

        _duration = meter.CreateHistogram<double>(
            "service_platform.http.request.duration",
            unit: "s",
            description: "HTTP request duration");
    }

    /// <summary>
    /// Зафиксировать выполненный HTTP-запрос.
    /// </summary>
    /// <param name="route">Маршрут.</param>
    /// <param name="statusCode">Код ответа.</param>
    /// <param name="durationSeconds">Длительность.</param>
    public void RecordRequest(string route, int statusCode, double durationSeconds)
    {
        // Both instruments share one tag set, so count and duration series line up by route and
        // status.
        var tags = new TagList
        {
            { "http.route", route },
            { "http.response.status_code", statusCode }
        };

        // Counts one request per call, so the counter total equals the number of requests
        // recorded.
        _requests.Add(1, tags);
        _duration.Record(durationSeconds, tags);
    }
}
