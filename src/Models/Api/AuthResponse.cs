/*
 * Login result serialized to JSON with snake_case names: access and refresh tokens, the user name,
 * and an expiry date.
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
    public string Username { get; set; }

    [JsonPropertyName("expire_date")]
    public DateTime ExpireDate { get; set; }
}
