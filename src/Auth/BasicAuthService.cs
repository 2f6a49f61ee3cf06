/*
 * Checks a user name and password against a remote HTTP endpoint and returns the user model from
 * the reply. The URL is ApiCoreUrl with trailing slashes trimmed, joined to AuthPath by one slash,
 * and the JSON body carries username, password and terminalAuth = true. A non-success status logs
 * the body and then throws HttpRequestException; otherwise the body is read as
 * ApiResult<UserModel> and its Details is returned, or null when the body deserialises to null.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using telmeRex.ServicePlatform.Models.Api;
using Newtonsoft.Json;
using System.Net.Http.Json;


namespace telmeRex.ServicePlatform.Auth
{
    public class BasicAuthService : IBasicAuthService
    {
        private HttpClient _httpClient;
        private IOptions<BasicAuthConfig> _basicAuthConfig;
        private ILogger<BasicAuthService> _logger;
        public BasicAuthService(HttpClient _client, 
            IOptions<BasicAuthConfig> _basicAuthConfig,
            ILogger<BasicAuthService> _logger)
        {
            _httpClient = _client;
            this._basicAuthConfig = _basicAuthConfig;
            this._logger = _logger;
        }


        public async Task<UserModel?> AuthAsync(string userName, string password)
        {
            var bodyInput = new { username = userName, password = password, terminalAuth = true };
            // The logged text is built from the user name alone, unlike the body that is actually
            // posted.
            string bodyString = JsonConvert.SerializeObject(new { username = userName });
            _logger.LogInformation("Request body: " + bodyString);

            var response = await _httpClient.PostAsync($"{_basicAuthConfig.Value.ApiCoreUrl.TrimEnd('/')}/{_basicAuthConfig.Value.AuthPath}", JsonContent.Create(bodyInput));
            var responseBody = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("response code: {code}", response.StatusCode);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Response body: " + responseBody);
                response.EnsureSuccessStatusCode();
            }
            var result = await response.Content.ReadFromJsonAsync<ApiResult<UserModel>>();

            response.EnsureSuccessStatusCode();
            return result?.Details;
        }
    }
}
