/*
 * Wraps an API outcome as a JSON body of code, message and details. It is built from an MVC
 * ObjectResult or StatusCodeResult, or from explicit values, and turned back into an ObjectResult
 * for the response. The HTTP status and an optional extended code are stored apart and joined into
 * the dotted Code string, from which StatusCode and ExtendedCode parse them back.
 */
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace telmeRex.ServicePlatform.Models.Shared;

public class ApiResult : IApiResult
{
    private readonly int? _statusCode;
    private readonly string? _extendedCode;

    private string? _code;
    private string? _message;

    public ApiResult()
    {
    }

    public ApiResult(ObjectResult objectResult)
    {
        _statusCode = objectResult.StatusCode;

        // A Result value carries its own status, which replaces the ObjectResult's only when set,
        // plus extended code, message and payload; any other value goes into Details unchanged.
        if (objectResult.Value is Result result)
        {
            if (result.StatusCode.HasValue)
                _statusCode = result.StatusCode;

            _extendedCode = result.ExtendedCode;
            Details = result.ResultObject;
            Message = result.Message;
        }
        else
        {
            Details = objectResult.Value;
        }
    }

    public ApiResult(StatusCodeResult statusCodeResult)
    {
        _statusCode = statusCodeResult.StatusCode;
    }

    public ApiResult(string? message = null, object? details = null, int code = (int)HttpStatusCode.InternalServerError)
    {
        _statusCode = code;
        Message = message;
        Details = details;
        // Setting Code explicitly yields "404" rather than the derived "404.0", so ExtendedCode
        // later returns null for such a result.
        Code = code.ToString();
    }
    
    public ApiResult(string? message = null, object? details = null, int code = (int)HttpStatusCode.InternalServerError, string? extendedCode = null)
    {
        _statusCode = code;
        Message = message;
        Details = details;
        _extendedCode = extendedCode;
    }

    [JsonProperty("code")]
    public string? Code
    {
        // With no explicit code, status 404 and no extended code give "404.0"; with no status the
        // code stays null.
        get => _code ?? (_statusCode.HasValue ? _statusCode + "." + (_extendedCode ?? "0") : null);
        set => _code = value;
    }

    [JsonProperty("message")]
    public string? Message
    {
        // Falls back to the spaced status name, so 404 with no message reads "Not Found".
        get => _message ?? EnumUtils.GetStatusCodeDescription(_statusCode);
        set => _message = value;
    }

    [JsonProperty("details")]
    public object? Details { get; set; }

    public TReturnType? Content<TReturnType>()
    {
        if (Details == null)
        {
            return default;
        }

        if (typeof(TReturnType).IsValueType)
        {
            return (TReturnType)Details;
        }

        // Reference types are read by parsing Details.ToString() as JSON, so Details must be JSON
        // text or an object whose ToString produces it.
        return JsonConvert.DeserializeObject<TReturnType>(Details?.ToString());
    }

    public ObjectResult ToObjectResult()
    {
        return new ObjectResult(this)
        {
            StatusCode = _statusCode ?? (int)StatusCode()
        };
    }

    public HttpStatusCode StatusCode()
    {
        // A null or non-numeric Code leaves statusCode at 0, which is no HttpStatusCode member, so
        // the method throws; "404.0" yields NotFound.
        int.TryParse(Code?.Split('.').First(), out var statusCode);
        if (Enum.IsDefined(typeof(HttpStatusCode), statusCode))
        {
            return (HttpStatusCode)statusCode;
        }

        throw new InvalidCastException($"Property {nameof(Code)}({Code}) have no HttpStatusCode to parse");
    }

    public string? ExtendedCode()
    {
        // For "404.12" with no stored extended code this returns "12"; for "404" it returns null.
        return _extendedCode ?? (Code?.Split('.').Length > 1 ? Code?.Split('.')[1] : null);
    }
}
