using System;
using System.Threading.Tasks;
using Ixviro.Desktop.Models;

namespace Ixviro.Desktop.Services.Interfaces
{
    /// <summary>
    /// The tray's view of the daemon: login and VPN state kept in step with its local API.
    /// </summary>
    public interface ITrayStateService
    {
        event EventHandler<LoginState>? LoginStateChanged;
        event EventHandler<VpnState>? VpnStateChanged;

        LoginState CurrentLoginState { get; }
        VpnState CurrentVpnState { get; }

        Task StartAsync();
        Task RequestStatusAsync();
        Task RequestVpnStatusAsync();
        Task SendVpnToggleAsync(bool isConnected);
        Task SendIxviroDownAsync();
        Task SendLogoutCommandAsync();
        Task SendQuitAsync();
        void SetTokenPresence(bool hasToken);
        void UpdateLoginProfile(bool isLoggedIn, string? userName, string? email, string? domain);
    }
}
