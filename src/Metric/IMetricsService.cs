namespace telmeRex.ServicePlatform.Metric
{
    /// <summary>
    /// Marker of a platform metrics service; RegisterPlatformMetrics takes interfaces derived from it.
    /// </summary>
    public interface IMetricsService
    {
    }
}
