/*
 * Stores, per accessor instance, the request headers whose names start with the NL prefix, so they
 * can be looked up by name later.
 */
using Microsoft.AspNetCore.Http;
using telmeRex.ServicePlatform.Header.Models;

namespace telmeRex.ServicePlatform.Header.Service;

public class CustomHeaderAccessor : ICustomHeaderAccessor
{
    public Dictionary<string, string> headers = new();

    public CustomHeaderAccessor(IHttpContextAccessor httpContextAccessor)
    {

    }

    public bool HasHeader(string headerName)
    {
        return headers.ContainsKey(headerName);
    }

    public string? GetHeaderValue(string headerName)
    {
        return headers.GetValueOrDefault(headerName);
    }

    public void SetHeaders(IHeaderDictionary headerDictionary)
    {
        foreach (var (key, value) in headerDictionary)
        {
            var lowerCaseKey = key.ToLower();
            // Keys are lower-cased before the prefix test and before storage, so lookups must also
            // use lower-case names. A key that is already stored, including one from an earlier
            // SetHeaders call, keeps its first value.
            if (lowerCaseKey.StartsWith(HeadersConstants.NL) && !HasHeader(lowerCaseKey))
            {
                headers.Add(lowerCaseKey, value);
            }
        }
    }
}
