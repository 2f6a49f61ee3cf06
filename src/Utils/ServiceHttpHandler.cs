/*
 * Message handler that attaches a Bearer token from IAuthDataProvider to each request. On a 401
 * response it refreshes the token once and resends the same request.
 */
using System.Net.Http.Headers;

namespace telmeRex.ServicePlatform.Utils;

public class ServiceHttpHandler : DelegatingHandler
{
    private readonly IAuthDataProvider _dataProvider;

    public ServiceHttpHandler(IAuthDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }
    
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var authToken = await _dataProvider.GetAuthorizationTokenAsync(token);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        var response = await base.SendAsync(request, token);
        // There is only one retry, so a second 401 is returned to the caller. The first response
        // is disposed before the resend.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            authToken = await _dataProvider.Refresh(token);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
            response = await base.SendAsync(request, token);
        }
        return response;
    }
}
