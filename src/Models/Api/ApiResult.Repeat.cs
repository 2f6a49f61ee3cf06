/*
 * Response envelope with an optional code, message and typed details.
 */
namespace telmeRex.ServicePlatform.Models.Api;

public class ApiResult<T>
{
    public string? Code { get; set; } = null;

    public string? Message { get; set; } = null;

    public T? Details { get; set; }
}
