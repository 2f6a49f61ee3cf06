/*
 * Redis connection string and instance name, both empty unless set at initialization.
 */
namespace telmeRex.ServicePlatform.RateLimiting.Models;

public class RedisSettings
{
    public string ConnectionString { get; init; } = string.Empty;
    public string InstanceName { get; init; } = string.Empty;
}
