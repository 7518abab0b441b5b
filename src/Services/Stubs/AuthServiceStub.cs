/*
 * Implements IAuthService without contacting anything. Initialization and logout complete at once,
 * and login, token authentication and status refresh each report LoginState.Empty whatever the
 * input, so callers always see a signed-out user.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;

namespace Ixviro.Desktop.Services.Stubs
{
    /// <summary>
    /// 認証サービスのスタブ
    /// </summary>
    internal sealed class AuthServiceStub : IAuthService
    {
        public Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public Task<LoginState> LoginAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(LoginState.Empty);
        }

        public Task<LoginState> AuthenticateAsync(string token, CancellationToken cancellationToken = default)
        {
            // The token argument is ignored, so a null, empty or valid token all give the same
            // empty state.
            return Task.FromResult(LoginState.Empty);
        }

        public Task<LoginState> RefreshStatusAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(LoginState.Empty);
        }

        public Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }
    }
}
