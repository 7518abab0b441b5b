/*
 * Implements IVpnService as a VPN that never connects. Status, start and stop all return
 * VpnState.Disconnected without running any command, so any UI built on it always shows the
 * disconnected state.
 */
using System.Threading.Tasks;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;

namespace Ixviro.Desktop.Services.Stubs
{
    /// <summary>
    /// VPNサービスのスタブ
    /// </summary>
    internal sealed class VpnServiceStub : IVpnService
    {
        public Task<VpnState> GetStatusAsync()
        {
            return Task.FromResult(VpnState.Disconnected);
        }

        public Task<VpnState> StartAsync()
        {
            return Task.FromResult(VpnState.Disconnected);
        }

        public Task<VpnState> StopAsync()
        {
            return Task.FromResult(VpnState.Disconnected);
        }
    }
}
