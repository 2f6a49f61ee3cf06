/*
 * Enforces a fixed-window request limit per key with a Lua script run inside Redis, so all
 * processes using the same server and key share one counter. AcquireAsync returns quietly when a
 * permit is granted and otherwise throws, so callers react to the exception type.
 */
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace telmeRex.ServicePlatform.RateLimiting.Service;

public class RedisRateLimiter : IRateLimiter
{
    // Fixed window counter: increment; arm TTL on first hit. Atomic in Redis —
    // no race between INCR and EXPIRE. Returns {status, current, pttl};
    // status 0 = over limit (caller should back off for pttl ms).
    const string FixedWindowScript = @"
        local current = redis.call('INCR', KEYS[1])
        if current == 1 then
            redis.call('PEXPIRE', KEYS[1], ARGV[2])
        end
        local pttl = redis.call('PTTL', KEYS[1])
        if current > tonumber(ARGV[1]) then
            return {0, current, pttl}
        end
        return {1, current, pttl}";

    private readonly IConnectionMultiplexer _redis;
    private readonly string _keyPrefix;
    private readonly ILogger<RedisRateLimiter> _logger;

    public RedisRateLimiter(IConnectionMultiplexer redis, string keyPrefix, ILogger<RedisRateLimiter> logger)
    {
        _redis = redis;
        _keyPrefix = keyPrefix;
        _logger = logger;
    }

    public async Task AcquireAsync(string key, int permitLimit, TimeSpan window, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Ключ обязателен.", nameof(key));
        if (permitLimit <= 0)
            throw new ArgumentOutOfRangeException(nameof(permitLimit), permitLimit, "Лимит должен быть положительным.");
        if (window <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(window), window, "Окно должно быть положительным.");

        cancellationToken.ThrowIfCancellationRequested();

        // The prefix, supplied by the factory, scopes keys per limiter name. Exceptions carry the
        // unprefixed key, while logs use the full one.
        var redisKey = _keyPrefix + key;
        var db = _redis.GetDatabase();
        RedisResult result;
        try
        {
            // ARGV[1] is the limit and ARGV[2] the window in milliseconds. The TTL is set only on
            // the first hit, so a different window passed mid-window takes effect only in the next
            // window. Rejected calls still increment the counter.
            result = await db.ScriptEvaluateAsync(
                FixedWindowScript,
                [redisKey],
                [permitLimit, (long)window.TotalMilliseconds]);
        }
        catch (Exception ex) when (ex is RedisConnectionException or RedisTimeoutException)
        {
            _logger.LogError(ex, "Rate limiter Redis unavailable for key {Key}", redisKey);
            throw new Exceptions.RateLimiterUnavailableException(key);
        }

        var values = (RedisValue[])result!;
        var allowed = (long)values[0] == 1;
        var current = (long)values[1];
        var pttl = (long)values[2];

        if (allowed)
            return;

        // PTTL is negative when the key has no expiry or no longer exists, and then the whole
        // window is used. For example, with limit 5 and a 60 s window, a sixth call with 42000 ms
        // left throws with retryAfter of 42 s.
        var retryAfter = pttl > 0 ? TimeSpan.FromMilliseconds(pttl) : window;
        _logger.LogWarning(
            "Rate limit exceeded for key {Key}: {Current}/{Limit} in {WindowSeconds}s window",
            redisKey, current, permitLimit, window.TotalSeconds);
        throw new Exceptions.RateLimitExceededException(key, permitLimit, window, retryAfter);
    }
}
