/*
 * An abstract base exception that adds an optional extended error code next to the message.
 * Subclasses pass both through this constructor.
 */
using telmeRex.ServicePlatform.Exceptions.Handler;

namespace telmeRex.ServicePlatform.Exceptions;

public abstract class ExtendedException : Exception
{
    public string? ExtendedErrorCode { get; }

    public ExtendedException(string message, string? extendedErrorCode = null) : base(message)
    {
        ExtendedErrorCode = extendedErrorCode;
    }
}
