/*
 * Declares an extra response for a method under a custom code, and may be repeated on one method.
 * The int constructor forwards through ToString, so 404 and "404" give the same CustomCode; a null
 * type gives ApiResult, any other T gives ApiResult<T>.
 */
using telmeRex.ServicePlatform.Models.Shared;
using System;

namespace telmeRex.ServicePlatform.Attributes
{
    /// <summary>
    /// Дополнительный тип ответа для метода по кастомному коду
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class TelmeRexResponseTypeAttribute : Attribute
    {
        public string CustomCode { get; }
        public string Description { get; }
        public Type ResponseType { get; }

       
        public TelmeRexResponseTypeAttribute(string customCode, string description, Type? responseType = null)
        {
            CustomCode = customCode;
            Description = description;
            ResponseType = responseType == null ? typeof(ApiResult) : typeof(Models.Api.ApiResult<>).MakeGenericType(responseType);
        }
        public TelmeRexResponseTypeAttribute(int customCode, string description, Type? responseType = null) : this(customCode.ToString(), description, responseType) { }
    }
}
