using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Models;

namespace Ixviro.Desktop.Services.Interfaces
{
    public interface IAuthService
    {
        Task InitializeAsync(CancellationToken cancellationToken = default);
        Task<LoginState> LoginAsync(CancellationToken cancellationToken = default);
        Task<LoginState> AuthenticateAsync(string token, CancellationToken cancellationToken = default);
        Task<LoginState> RefreshStatusAsync(CancellationToken cancellationToken = default);
        Task LogoutAsync(CancellationToken cancellationToken = default);
    }
}
