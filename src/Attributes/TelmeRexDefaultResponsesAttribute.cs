/*
 * Method-level attribute that declares which default error responses (401, 403, 500) an endpoint
 * documents and the body type used for them. A null type maps to the non-generic Shared ApiResult,
 * and any other type T is wrapped as ApiResult<T> through MakeGenericType, so ResponseType is
 * never null.
 */
using System;
using telmeRex.ServicePlatform.Models.Shared;

namespace telmeRex.ServicePlatform.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class TelmeRexDefaultResponsesAttribute : Attribute
    {
        public bool Include401 { get; } = true;
        public bool Include403 { get; } = true;
        public bool Include500 { get; } = true;
        public Type ResponseType { get; }


        public TelmeRexDefaultResponsesAttribute(Type? responseType = null)
        {
            ResponseType = responseType == null ? typeof(ApiResult) : typeof(Models.Api.ApiResult<>).MakeGenericType(responseType);
        }

        /// <summary>
        /// Unlike the type-only constructor, which leaves all three flags true, this one lets a
        /// caller switch individual codes off.
        /// </summary>
        public TelmeRexDefaultResponsesAttribute(bool include401 = true, bool include403 = true, bool include500 = true, Type? responseType = null)
        {
            Include401 = include401;
            Include403 = include403;
            Include500 = include500;
            ResponseType = responseType == null ? typeof(ApiResult) : typeof(Models.Api.ApiResult<>).MakeGenericType(responseType);
        }
    }
}
