/*
 * Hands out one RedisRateLimiter per group name, cached for the factory's lifetime, all sharing
 * the Redis connection and settings.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace telmeRex.ServicePlatform.RateLimiting.Service;

public class RedisRateLimiterFactory : IRateLimiterFactory
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Models.RedisSettings _settings;
    private readonly ConcurrentDictionary<string, IRateLimiter> _limiters = new();

    public RedisRateLimiterFactory(
        IConnectionMultiplexer redis,
        IOptions<Models.RedisSettings> options,
        ILoggerFactory loggerFactory)
    {
        _redis = redis;
        _loggerFactory = loggerFactory;
        _settings = options.Value;
    }

    public IRateLimiter GetLimiter(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Имя группы обязательно.", nameof(name));

        // Under contention the value factory may run more than once, but only one limiter is
        // stored and returned. Keys are namespaced by instance and group: instance "svc", group
        // "login" and key "42" give "svc:ratelimit:login:42", and with no instance name,
        // "ratelimit:login:42".
        return _limiters.GetOrAdd(name, n =>
        {
            var prefix = string.IsNullOrEmpty(_settings.InstanceName)
                ? $"ratelimit:{n}:"
                : $"{_settings.InstanceName}:ratelimit:{n}:";
            return new RedisRateLimiter(_redis, prefix, _loggerFactory.CreateLogger<RedisRateLimiter>());
        });
    }
}
