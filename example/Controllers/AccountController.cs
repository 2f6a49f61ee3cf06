using Example.Account;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using telmeRex.ServicePlatform.Attributes;
using telmeRex.ServicePlatform.Auth;
using SkipPlatformResultFiltersAttribute = telmeRex.ServicePlatform.Extensions.SkipPlatformResultFiltersAttribute;
using telmeRex.ServicePlatform.Header.Models;
using telmeRex.ServicePlatform.Header.Service;

namespace Example.Controllers;

[ApiController]
[Route("account")]
[EnableRateLimiting(nameof(AccountPolicy))]
public class AccountController(IUserAccessor users, ICustomHeaderAccessor headers) : PlatformControllerBase
{
    // The user of a bearer token.
    [Authorize]
    [HttpGet("me")]
    [TelmeRexResponseType(401, "The token is missing, expired or foreign")]
    [TelmeRexDefaultResponses(include401: true)]
    public ObjectResult Me() => Ok(new { id = users.GetUserId(), userId = users.GetUserGuid(), organisationId = users.GetOrganisationId() });

    // The user of Basic credentials, checked by the auth service.
    [Authorize(AuthenticationSchemes = "Basic")]
    [HttpGet("terminal")]
    public ObjectResult Terminal() => Ok(new { name = User.Identity!.Name, id = users.GetUserId(), isOperator = users.IsInRole("notes.write") });

    // Whether the request comes from the automated tests.
    [HttpGet("headers")]
    public ObjectResult Headers() => Ok(headers.GetHeaderValue(HeadersConstants.AutoTests));

    // What the auth service says of this service's own account, passed on as it came.
    [HttpGet("service-user")]
    [SkipPlatformResultFilters]
    public async Task<ContentResult> ServiceUser([FromServices] IServiceApiCore apiCore) =>
        Content(await apiCore.GetCurrentUserAsync(), "application/json");

    [HttpGet("terminal-user")]
    [SkipPlatformResultFilters]
    public async Task<ContentResult> TerminalUser([FromServices] ITerminalApiCore apiCore) =>
        Content(await apiCore.GetCurrentUserAsync(), "application/json");
}
