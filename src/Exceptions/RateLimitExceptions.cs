/*
 * Two API exceptions for rate limiting. The first maps to 503 when the limiter itself is
 * unavailable, and the second maps to 429 when a key exceeds its permit count within a window.
 * Both set extended error code "0" and expose the key. The exceeded variant also keeps the limit,
 * the window and the retry delay, and its message prints the window rounded to whole seconds, so a
 * 90-second window appears as 90.
 */
using System.Net;

namespace telmeRex.ServicePlatform.Exceptions;

public class RateLimiterUnavailableException : ApiException
{
    public RateLimiterUnavailableException(string key)
        : base($"Сервис ограничения запросов временно недоступен (ключ '{key}'). Повторите попытку позже.",
            "0", HttpStatusCode.ServiceUnavailable)
    {
        Key = key;
    }

    public string Key { get; }
}

public class RateLimitExceededException : ApiException
{
    public RateLimitExceededException(string key, int permitLimit, TimeSpan window, TimeSpan retryAfter)
        : base($"Превышен лимит запросов для ключа '{key}': не более {permitLimit} за {window.TotalSeconds:0} с.",
            extendedErrorCode: "0", apiCode: HttpStatusCode.TooManyRequests)
    {
        Key = key;
        PermitLimit = permitLimit;
        Window = window;
        RetryAfter = retryAfter;
    }

    public string Key { get; }
    public int PermitLimit { get; }
    public TimeSpan Window { get; }
    public TimeSpan RetryAfter { get; }
}
