/*
 * Metrics service extended to record each HTTP request's route, status code and duration in
 * seconds.
 */
namespace telmeRex.ServicePlatform.Metric
{
    public interface IPlatformHttpMetricsService : IMetricsService
    {
        void RecordRequest(string route, int statusCode, double durationSeconds);
    }
}
