using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Services.Models;

namespace Ixviro.Desktop.Services.Interfaces
{
    public interface IIxviroProcessService
    {
        Task<DaemonStartupResult> EnsureDaemonAsync(CancellationToken cancellationToken = default);
        Task EnsureRunnerAsync();
        Task ShutdownAsync();
    }
}
