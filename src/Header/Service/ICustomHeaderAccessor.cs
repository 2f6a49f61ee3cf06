/*
 * Stores a set of request headers once, then answers presence and value lookups by header name.
 */
using Microsoft.AspNetCore.Http;

namespace telmeRex.ServicePlatform.Header.Service
{
    public interface ICustomHeaderAccessor
    {
        void SetHeaders(IHeaderDictionary headers);
        bool HasHeader(string headerName);
        string? GetHeaderValue(string headerName);
    }
}
