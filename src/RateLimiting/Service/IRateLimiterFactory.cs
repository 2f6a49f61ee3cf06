/*
 * Looks up a rate limiter by its name.
 */
namespace telmeRex.ServicePlatform.RateLimiting.Service
{
    public interface IRateLimiterFactory
    {
        IRateLimiter GetLimiter(string name);
    }
}
