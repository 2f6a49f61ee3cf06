/*
 * Contract for checking a user name and password, yielding the user model or null.
 */
using System.Threading.Tasks;

namespace telmeRex.ServicePlatform.Auth
{
    public interface IBasicAuthService
    {
        Task<UserModel?> AuthAsync(string userName, string password);
    }
}
