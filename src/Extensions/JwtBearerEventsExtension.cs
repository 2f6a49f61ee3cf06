/*
 * Configures JWT bearer events so that, when refresh-token auth is on, a validated token whose
 * remaining lifetime exceeds the regular token life is rejected unless it carries an excluded role
 * or user name. Settings come from ServicesSettings:AuthSettings and are kept in static fields, so
 * the last SetEvents call applies to the whole process. A rejection deletes the refresh_token
 * cookie and fails authentication. Challenges are answered with a 401 JSON ApiResult.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using telmeRex.ServicePlatform.Models.Shared;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace telmeRex.ServicePlatform.Extensions;

public class JwtBearerEventsExtension
{
    private static bool _refreshTokenAuthIsActive = false;

    private static IEnumerable<string> _excludeRolesTokenLifeTimeValidation = Enumerable.Empty<string>();

    private static IEnumerable<string> _excludeUsersTokenLifeTimeValidation = Enumerable.Empty<string>();

    public static void SetEvents(JwtBearerOptions options, IConfiguration configuration)
    {
        _refreshTokenAuthIsActive = configuration.GetSection("ServicesSettings:AuthSettings").GetValue<bool>("RefreshTokenAuthIsActive");
        // The lists are comma-separated and matched exactly without trimming, so "admin, ops"
        // yields " ops" with a leading space. A missing key gives an empty list.
        _excludeRolesTokenLifeTimeValidation = configuration.GetSection("ServicesSettings:AuthSettings").GetValue<string>("ExcludeRolesTokenLifeTimeValidation")?.Split(",")
            ?? Enumerable.Empty<string>();
        _excludeUsersTokenLifeTimeValidation = configuration.GetSection("ServicesSettings:AuthSettings").GetValue<string>("ExcludeUsersTokenLifeTimeValidation")?.Split(",")
            ?? Enumerable.Empty<string>();

        options.Events = new JwtBearerEvents
        {
            OnTokenValidated = context =>
            {
                if (!_refreshTokenAuthIsActive)
                {
                    return Task.CompletedTask;
                }

                // Read from configuration on each validation rather than cached; a missing value
                // yields 0.
                var regularTokenLifeMinutes = configuration.GetSection("ServicesSettings:AuthSettings").GetValue<int>("RegularTokenLifeMinutes");

                var validToDifference = context.SecurityToken.ValidTo - NDateTime.UtcNow;
                // For example, with 15 configured, a token that expires in 10 minutes is accepted,
                // while one that expires in 60 minutes goes on to the exclusion checks.
                if (validToDifference.TotalMinutes <= regularTokenLifeMinutes)
                {
                    return Task.CompletedTask;
                }

                var claims = context.SecurityToken switch
                {
                    JwtSecurityToken jwtSecurityToken => jwtSecurityToken.Claims.ToArray(),
                    JsonWebToken jsonWebToken => jsonWebToken.Claims.ToArray(),
                    _ => null
                };


                // A token of any other type yields no claims, so it skips the exclusions and is
                // rejected.
                if (claims is not null)
                {
                    var hasExcludeRoles = _excludeRolesTokenLifeTimeValidation.Any()
                            && claims.Any(c => c.Type == ClaimTypes.Role && _excludeRolesTokenLifeTimeValidation.Contains(c.Value));

                    var hasExcludeUsers = _excludeUsersTokenLifeTimeValidation.Any()
                            && claims.Any(c => c.Type == ClaimTypes.Name && _excludeUsersTokenLifeTimeValidation.Contains(c.Value));

                    if (hasExcludeRoles || hasExcludeUsers)
                    {
                        //скипаем если токен пользователя или админа
                        return Task.CompletedTask;
                    }
                }

                context.Response.Cookies.Delete("refresh_token", new CookieOptions { Secure = true, Path = "/" });
                context.Fail("Failed additional validation");

                return Task.CompletedTask;
            },
            OnChallenge = GetChallengeResponse()
        };
    }

    public static Func<JwtBearerChallengeContext, Task> GetChallengeResponse()
    {
        return async context =>
        {
            // HandleResponse stops the handler's default challenge response, so only this 401
            // status and JSON body are written.
            context.HandleResponse();

            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "application/json";

            // Serialized with Newtonsoft.Json defaults rather than through MVC's output
            // formatters.
            var json = JsonConvert.SerializeObject(
                new ApiResult(new Microsoft.AspNetCore.Mvc.StatusCodeResult(StatusCodes.Status401Unauthorized))
                {
                    Message = "Unauthorized"
                });

            await context.Response.WriteAsync(json);
        };
    }
}
