/*
 * Authentication response whose properties serialize under snake_case JSON names such as
 * access_token and expire_date.
 */
using System.Text.Json.Serialization;

namespace telmeRex.ServicePlatform.Models.Api;

public class AuthResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; }
    
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; }
    
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("expire_date")]
    public DateTime ExpireDate { get; set; }
}
