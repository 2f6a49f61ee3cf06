/*
 * Middleware that copies each request's headers into the ICustomHeaderAccessor resolved from the
 * request's services.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using telmeRex.ServicePlatform.Header.Service;

namespace telmeRex.ServicePlatform.Header.Middleware;

public class CheckHeadersMiddleware
{
    private readonly RequestDelegate next;

    public CheckHeadersMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var customHeaderAccessor = context.RequestServices.GetService<ICustomHeaderAccessor>();
        customHeaderAccessor.SetHeaders(context.Request.Headers);

        // Headers are stored before the next delegate runs, so downstream code in the same request
        // can read them.
        await next.Invoke(context);
    }
}
