/*
 * Authenticates requests that carry an HTTP Basic header by decoding the credentials, asking
 * IBasicAuthService for the user and turning that user into a claims principal. Every failure ends
 * in AuthenticateResult.Fail rather than an exception.
 */
using System.Linq;
using System.Net.Http.Headers; 
using System.Security.Claims; 
using System.Text; 
using System.Text.Encodings.Web; 
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication; 
using Microsoft.Extensions.Logging; 
using Microsoft.Extensions.Options;

namespace telmeRex.ServicePlatform.Auth;

public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IBasicAuthService _basicAuthService;

    public BasicAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options, 
        ILoggerFactory logger,
        UrlEncoder encoder,
        IBasicAuthService basicAuthService) : base(options, logger, encoder)
    {
        _basicAuthService = basicAuthService;
    }
    
    /// <summary>
    /// Basic authorization handler
    /// </summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        try
        {
            if (!Request.Headers.ContainsKey("Authorization"))
            {
                return AuthenticateResult.Fail("No set authorization header.");
            }

            var authHeader = AuthenticationHeaderValue.Parse(Request.Headers["Authorization"]);

            // The comparison is ordinal and case-sensitive, so a header whose scheme is written as
            // "basic" is rejected here.
            if (authHeader.Scheme != "Basic")
            {
                return AuthenticateResult.Fail("Incorrect authorization scheme");
            }

            if (authHeader != null && authHeader.Parameter != null)
            {
                var credentialBytes = Convert.FromBase64String(authHeader.Parameter);
                // Splits on the first colon only, so passwords may contain colons: "user:pa:ss"
                // gives user "user" and password "pa:ss". Input without a colon yields one part
                // and falls through to Invalid Credentials.
                var credentials = Encoding.UTF8.GetString(credentialBytes).Split(new[] { ':' }, 2);

                if (credentials != null && credentials.Length == 2)
                {
                    var user = await _basicAuthService.AuthAsync(credentials[0], credentials[1]);
                    var claims = new List<Claim>
                    {
                        new Claim(ClaimTypes.Name, user.Name),
                        new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                        new Claim("UserId", user.NewId.ToString()),
                        new Claim("OrganisationId", user.NewClientId.ToString()),
                        new Claim(ClaimTypes.Role, user.Roles)
                    };
                    
                    // Roles is added both whole and split on commas, so "Admin,User" yields the
                    // role claims "Admin,User", "Admin" and "User".
                    claims.AddRange(user.Roles.Split(",").Select(role => new Claim(ClaimTypes.Role, role)));
                    
                    return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims,"Token", ClaimTypes.Name, ClaimTypes.Role)),"Basic"));
                }
            }
        }
        catch(Exception ex)
        {
            // Invalid Base64, a malformed header and any exception from AuthAsync all end up here.
            // Only the message is logged, and the client gets a generic failure.
            Logger.LogError(ex.Message);
            return AuthenticateResult.Fail("Error Occured.");
        }

        return AuthenticateResult.Fail("Invalid Credentials");
    }
}
