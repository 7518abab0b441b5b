/*
 * Drives the VPN through the ixviro command-line tool and reads the result from the tray state
 * service, not from the command's output. StartAsync and StopAsync run "up" or "down" and log the
 * exit code and stderr. They then ask the tray state service to re-query VPN status and return its
 * CurrentVpnState. GetStatusAsync only reads that cached state. Failures never reach the caller,
 * who always receives whatever state is current.
 */
using System;
using System.Threading.Tasks;
using Ixviro.Desktop.Logging;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;

namespace Ixviro.Desktop.Services.Vpn
{
    /// <summary>
    /// VPNサービス
    /// </summary>
    internal sealed class VpnService : IVpnService
    {
        private readonly ITrayStateService _trayStateService;
        private readonly IxviroCliService _cliService;

        public VpnService(
            ITrayStateService trayStateService,
            IxviroCliService cliService)
        {
            _trayStateService = trayStateService;
            _cliService = cliService;
        }

        /// <summary>
        /// VPN接続を開始
        /// </summary>
        public async Task<VpnState> StartAsync()
        {
            ClientLogger.Log("VPN", "Starting VPN connection via ixviro up");

            try
            {
                var result = await _cliService.IxviroAsync("up").ConfigureAwait(false);

                // A non-zero exit is only logged, not thrown. The status refresh below still runs,
                // so the returned state is what gets reported afterwards rather than an assumed
                // failure.
                if (result.ExitCode != 0)
                {
                    ClientLogger.Log("VPN", $"ixviro up failed: exit={result.ExitCode}, stderr={result.StandardError}");
                }
                else
                {
                    ClientLogger.Log("VPN", "ixviro up completed successfully");
                }
                await _trayStateService.RequestVpnStatusAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // When the CLI call throws, the refresh request is skipped, so the returned state
                // can be the one recorded before this call.
                ClientLogger.Log("VPN", $"ixviro up exception: {ex.Message}");
            }

            return _trayStateService.CurrentVpnState;
        }

        /// <summary>
        /// VPN接続を停止
        /// </summary>
        public async Task<VpnState> StopAsync()
        {
            ClientLogger.Log("VPN", "Stopping VPN connection via ixviro down");

            try
            {
                var result = await _cliService.IxviroAsync("down").ConfigureAwait(false);

                if (result.ExitCode != 0)
                {
                    ClientLogger.Log("VPN", $"ixviro down failed: exit={result.ExitCode}, stderr={result.StandardError}");
                }
                else
                {
                    ClientLogger.Log("VPN", "ixviro down completed successfully");
                }
                await _trayStateService.RequestVpnStatusAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ClientLogger.Log("VPN", $"ixviro down exception: {ex.Message}");
            }

            return _trayStateService.CurrentVpnState;
        }

        /// <summary>
        /// VPNの状態を取得
        /// </summary>
        public Task<VpnState> GetStatusAsync()
        {
            // No CLI call or refresh happens here. The value is the last state the tray state
            // service recorded, for example after a StartAsync or StopAsync.
            return Task.FromResult(_trayStateService.CurrentVpnState);
        }
    }
}
