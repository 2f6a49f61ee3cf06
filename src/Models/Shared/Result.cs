/*
 * Carrier for a controller's payload, message, extended code and optional status, read by
 * ApiResult when a controller returns it inside an ObjectResult.
 */
namespace telmeRex.ServicePlatform.Models.Shared;

public class Result
{
    public Result(
        object? details = default,
        string? message = default,
        string? extendedCode = default,
        int? statusCode = default)
        => (ResultObject, Message, ExtendedCode, StatusCode)
            = (details, message, extendedCode, statusCode);

    /// <summary>
    /// Internal, so only code in this assembly, such as ApiResult, reads these values.
    /// </summary>
    internal int? StatusCode { get; }
    internal string? ExtendedCode { get; }
    internal string? Message { get; }
    internal object? ResultObject { get; }
}
