/*
 * A base exception for domain rule violations. It offers the three usual Exception constructors
 * and carries no extra data.
 */
using telmeRex.ServicePlatform.Exceptions.Handler;

namespace telmeRex.ServicePlatform.Exceptions;

public class DomainException : Exception
{
    public DomainException() : base() { }

    public DomainException(string message) : base(message) { }

    public DomainException(string message, Exception innerException) : base(message, innerException) { }
}
