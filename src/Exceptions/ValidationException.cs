/*
 * An exception that carries validation errors keyed by field. The message-only constructor starts
 * with an empty error map. The other constructor stores the given map and uses a fixed message.
 */
using telmeRex.ServicePlatform.Exceptions.Handler;

namespace telmeRex.ServicePlatform.Exceptions;

public class ValidationException : Exception
{
    public IDictionary<string, string[]> Errors { get; }

    public ValidationException(string message) : base(message)
    {
        Errors = new Dictionary<string, string[]>();
    }

    public ValidationException(IDictionary<string, string[]> errors)
        : base("One or more validation errors occurred.")
    {
        Errors = errors;
    }
}
