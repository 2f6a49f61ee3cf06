namespace telmeRex.ServicePlatform.RateLimiting.Service
{
    // AcquireAsync ожидает свободный слот в окне, а не отказывает сразу.
    public interface IRateLimiter
    {
        /// <summary>
        /// The key separates counters; at most permitLimit acquisitions per window per key.
        /// </summary>
        Task AcquireAsync(string key, int permitLimit, TimeSpan window, CancellationToken cancellationToken = default);
    }
}
