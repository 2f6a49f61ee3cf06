/*
 * A general exception for not-found cases that carries only the given message.
 */
namespace telmeRex.ServicePlatform.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
