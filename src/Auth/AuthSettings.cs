/*
 * Holds token lifetime, issuer, audience and signing-key settings, and turns either key string
 * into a SymmetricSecurityKey.
 */
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace telmeRex.ServicePlatform.Auth;

public class AuthSettings
{
    public int RegularTokenLifeMinutes { get; init; }
    public int RefreshTokenLifeDays { get; init; }
    public int ServiceTokenLifeMinutes { get; init; }
    public bool RefreshTokenAuthIsActive { get; init; }
    public string? ExcludeUsersTokenLifeTimeValidation { get; init; }
    public string? ExcludeRolesTokenLifeTimeValidation { get; init; }
    public string Issuer { get; init; } = "telmeRex.example";
    public string Audience { get; init; } = "https://localhost:5001/";
    public int Lifetime { get; init; } = 365;
    public string? Key { get; init; }
    public string? NewKey { get; init; }

    [Obsolete("Left for compatibility. Use GetNewSymmetricSecurityKey instead")]
    public SymmetricSecurityKey GetSymmetricSecurityKey()
    {
        // Key must be set: the null-forgiving operator only silences the compiler warning, so a
        // null Key makes Encoding.ASCII.GetBytes throw.
        return new SymmetricSecurityKey(Encoding.ASCII.GetBytes(Key!));
    }

    public SymmetricSecurityKey GetNewSymmetricSecurityKey()
    {
        // Same conversion for NewKey: the key bytes are the ASCII encoding of the string, and a
        // null NewKey throws here.
        return new SymmetricSecurityKey(Encoding.ASCII.GetBytes(NewKey!));
    }
}
