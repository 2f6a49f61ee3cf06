/*
 * Message handler that adds a Basic Authorization header to every outgoing request, built from the
 * S2S username and password in BasicAuthConfig, before passing the request to the inner handler.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Options;
using telmeRex.ServicePlatform.Models;

namespace telmeRex.ServicePlatform.Utils;

public class ServiceHttpBasicAuthProvider: DelegatingHandler
{
    private readonly S2SAuthConfig
        _s2SAuthConfig;
    
    public ServiceHttpBasicAuthProvider(IOptions<Auth.BasicAuthConfig> basicAuthOption)
    {
        _s2SAuthConfig = basicAuthOption.Value.S2SAuth;
    }
    
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Add Authentication header to the request
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_s2SAuthConfig.Username}:{_s2SAuthConfig.Password}"));
        // The header is rebuilt on each send and replaces any Authorization header already on the
        // request.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);

        // Send the request to the inner handler
        return await base.SendAsync(request, token);
    }
}
