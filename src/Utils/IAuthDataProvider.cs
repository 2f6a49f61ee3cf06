/*
 * Provides an authorization token and a way to refresh it; both calls return a string and take a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace telmeRex.ServicePlatform.Utils
{
        public interface IAuthDataProvider
        {
            Task<string> GetAuthorizationTokenAsync(CancellationToken token);
            Task<string> Refresh(CancellationToken token);
        }
}
