/*
 * Builds a uniform API response of code, message and details, where the code string is an HTTP
 * status plus an optional extended part after a dot, such as "409.dup". It can be filled directly,
 * or from an MVC ObjectResult or StatusCodeResult, unwrapping a Result carried in the value, and
 * ToObjectResult converts it back. When no code or message is set, the getters derive them from
 * the stored status. EnumUtils supplies the status text and general enum-to-description helpers,
 * and StringValue is the attribute that GetStringValue reads.
 */
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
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
        // A Result in the value supplies the status, extended code, message and details. Its
        // status replaces the ObjectResult's only when set, and a null message still falls back to
        // the status description.
        if (objectResult.Value is Result resultObj)
        {
            if (resultObj.StatusCode.HasValue)
            {
                _statusCode = resultObj.StatusCode;
            }

            _extendedCode = resultObj.ExtendedCode;
            Details = resultObj.ResultObject;
            Message = resultObj.Message;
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
    
    public ApiResult(string? message = null,
        object? details = null,
        int code = 500)
    {
        _statusCode = code;
        Message = message;
        Details = details;
        // Code is fixed to the bare status, so this overload yields "404" rather than the "404.0"
        // that the getter builds for the other constructor.
        Code = $"{code}";
    }

    public ApiResult(string? message = null,
        object? details = null,
        int code = 500,
        string? extendedCode = null)
    {
        _statusCode = code;
        Message = message;
        Details = details;
        _extendedCode = extendedCode;
    }
    
    [JsonProperty("code")]
    public string? Code { get => _code ?? (_statusCode == null ? null : $"{_statusCode}.{_extendedCode ?? "0"}"); set => _code = value; }

    [JsonProperty("message")]
    public string? Message { get => _message ?? (EnumUtils.GetStatusCodeDescription(_statusCode)); set => _message = value; }

    [JsonProperty("details")]
    public object? Details { get; set; }

    public TReturnType? Content<TReturnType>()
    {
        if (Details is null)
            return default;

        // Reference types are parsed as JSON from Details.ToString(), so Details must render as
        // JSON text. Value types are unboxed directly and throw InvalidCastException if the boxed
        // type differs.
        return !typeof(TReturnType).IsValueType
            ? JsonConvert.DeserializeObject<TReturnType>(Details?.ToString()!)
            : (TReturnType)Details;
    }

    public ObjectResult ToObjectResult()
    {
        var result = new ObjectResult(this)
        {
            StatusCode = (int?)_statusCode ?? (int?)StatusCode()
        };
        return result;
    }

    public HttpStatusCode StatusCode()
    {
        // Only the part before the first dot is parsed. An unparsable part leaves 0, which is not
        // a defined HttpStatusCode, so the method throws.
        int.TryParse(Code?.Split('.').First(), out var statusCode);
        if (Enum.IsDefined(typeof(HttpStatusCode), statusCode))
        {
            return (HttpStatusCode)statusCode;
        }

        throw new InvalidCastException($"Property {nameof(Code)}({Code}) have no HttpStatusCode to parse");
    }

    /// <summary>
    /// Falls back to the segment after the first dot of Code, so "409.dup" gives "dup"; when Code
    /// has no dot, it returns null.
    /// </summary>
    public string? ExtendedCode() => _extendedCode ?? (Code?.Split('.').Length > 1 ? Code?.Split('.')[1] : null);
}

public static class EnumUtils
{
    public static string GetDescription(Enum value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        var description = value.ToString();
        // GetField finds no field for a value that is not a single named member, and then the name
        // from ToString is returned unchanged.
        var attributes = (DescriptionAttribute[]?)
            value.GetType().GetField(description)?
                .GetCustomAttributes(typeof(DescriptionAttribute), false);

        if (attributes is { Length: > 0 })
        {
            description = attributes[0].Description;
        }

        return description;
    }

    public static IList ToList(Type type)
    {
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        var list = new ArrayList();
        var enumValues = Enum.GetValues(type);

        foreach (Enum value in enumValues)
        {
            list.Add(new KeyValuePair<int, string>(Convert.ToInt32(value), GetDescription(value)));
        }

        return list;
    }

    public static IEnumerable<int> GetValues(Type type)
    {
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));
        }

        return Enum.GetValues(type).Cast<Enum>().Select(value => Convert.ToInt32(value)).ToList();
    }

    public static string? GetStatusCodeDescription(int? statusCode)
    {
        if (!statusCode.HasValue)
        {
            return null;
        }

        var statusDescription = ((HttpStatusCode)statusCode.Value).ToString();
        // A space is inserted before each inner capital, so 404 NotFound becomes "Not Found". 200
        // stays "OK", which the regex would otherwise turn into "O K". A status with no named
        // member prints as its digits.
        return statusCode == 200 ? statusDescription : Regex.Replace(statusDescription, @"(\B[A-Z])", " $1");
    }
    
    public static string GetStringValue(Enum value)
    {
        string output = null;

        if (value.GetType()
                .GetField(value.ToString())!
                .GetCustomAttributes(typeof(StringValue), false) is StringValue[] attributes && attributes.Length > 0)
        {
            output = attributes[0].Value;
        }

        return output;
    }

    public static string GetEnumDescription(this Enum enumValue)
    {
        if (Attribute.GetCustomAttribute(enumValue.GetType().GetField(enumValue.ToString())!,
                typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
        {
            return attribute.Description;
        }

        throw new ArgumentException("Item not found.", nameof(enumValue));
    }

    public static T GetEnumValueByDescription<T>(this string description) where T : Enum
    {
        var types = Enum.GetValues(typeof(T));

        foreach (Enum type in types)
        {
            // Members are tried in enum value order, using a case-insensitive match under the
            // current culture; if none matches, ArgumentException is thrown.
            if (string.Equals(type.GetEnumDescription(), description, StringComparison.CurrentCultureIgnoreCase))
            {
                return (T)type;
            }
        }

        throw new ArgumentException("Not found.", nameof(description));
    }
}

public class StringValue : Attribute
{
    private readonly string _value;

    public StringValue(string value)
    {
        _value = value;
    }

    public string Value => _value;
}
