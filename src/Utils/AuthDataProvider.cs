/*
 * Obtains and caches a service-to-service access token by posting the configured username and
 * password as JSON to ApiCoreUrl joined with AuthPath. GetAuthorizationTokenAsync returns the
 * cached token and calls the endpoint only while that cache is empty. Refresh always calls the
 * endpoint and replaces the cached values. ServiceHttpHandler uses the first method for each
 * request and the second after a 401 response.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using telmeRex.ServicePlatform.Models;
using telmeRex.ServicePlatform.Models.Api;

namespace telmeRex.ServicePlatform.Utils;

public class AuthDataProvider : IAuthDataProvider
{
    
    private readonly HttpClient _client;
    private readonly ILogger<AuthDataProvider> _logger;
    private readonly S2SAuthConfig _s2SConfig;
    private string _authToken = string.Empty;
    private string _refreshToken = string.Empty;

    public AuthDataProvider(HttpClient client, 
        IOptions<S2SAuthConfig> s2sConfig, 
        ILogger<AuthDataProvider> logger)
    {
        _client = client;
        _logger = logger;
        _s2SConfig = s2sConfig.Value;
    }
    
    public async Task<string> GetAuthorizationTokenAsync(CancellationToken token)
    {
        // An empty string means no token yet; if the endpoint returns no access token, the cache
        // stays empty and the next call posts again.
        if (!string.IsNullOrEmpty(_authToken))
            return _authToken;

        await UpdateTokensAsync(token);
        return _authToken;
    }
    
    public async Task<string> Refresh(CancellationToken token)
    {
        await UpdateTokensAsync(token);

        return _authToken;
    }

    private async Task UpdateTokensAsync(CancellationToken token)
    {
        // Only the username is serialised into this log entry; the password is not included.
        _logger.LogInformation("Request body: {requestBody}", JsonSerializer.Serialize(new { _s2SConfig.Username }));
        
        var response = await _client.PostAsync(
            $"{_s2SConfig.ApiCoreUrl.TrimEnd('/')}/{_s2SConfig.AuthPath}",
            JsonContent.Create(new
            {
                _s2SConfig.Username,
                _s2SConfig.Password
            }));

        _logger.LogInformation("response: {code}", response.StatusCode);
        
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError(
                "Failed to get auth token with provided credentials. Response: "+error);
            // After the error body is logged, EnsureSuccessStatusCode throws HttpRequestException,
            // so a failed login leaves the cached tokens unchanged.
            response.EnsureSuccessStatusCode();
        }
        
        // The body is read as an ApiResult whose Details holds the AuthResponse; null tokens are
        // stored as empty strings.
        var jsonResponse =await response.Content.ReadFromJsonAsync<ApiResult<AuthResponse>>(CancellationToken.None);
        response.EnsureSuccessStatusCode();
        _authToken = jsonResponse.Details.AccessToken ?? "";
        _refreshToken = jsonResponse.Details.RefreshToken ?? "";
    }
}
