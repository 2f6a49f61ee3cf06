/*
 * An exception for denied access that carries a message and an optional extended error code.
 */
namespace telmeRex.ServicePlatform.Exceptions;

public class AccessDeniedException : ExtendedException
{
    public AccessDeniedException(string message, string? extendedErrorCode = null)
        : base(message, extendedErrorCode)
    {
    }
}
