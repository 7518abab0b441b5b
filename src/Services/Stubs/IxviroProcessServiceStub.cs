/*
 * Implements IIxviroProcessService without starting or stopping any process. EnsureDaemonAsync
 * always reports DaemonStartupResult.Success(), and the runner and shutdown calls finish
 * immediately.
 */
using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Models;

namespace Ixviro.Desktop.Services.Stubs
{
    /// <summary>
    /// Ixviroプロセスサービスのスタブ
    /// </summary>
    internal sealed class IxviroProcessServiceStub : IIxviroProcessService
    {
        /// <summary>
        /// The cancellation token is never observed because the returned task is already complete.
        /// </summary>
        public Task<DaemonStartupResult> EnsureDaemonAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(DaemonStartupResult.Success());
        }

        public Task EnsureRunnerAsync()
        {
            return Task.CompletedTask;
        }

        public Task ShutdownAsync()
        {
            return Task.CompletedTask;
        }
    }
}
