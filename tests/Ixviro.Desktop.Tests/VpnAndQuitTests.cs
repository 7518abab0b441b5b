/*
 * Checks connecting, disconnecting and quitting against the daemon process of StandIn. Up and down
 * reach that process through the ixviro CLI path that StandIn's module initializer puts in
 * IXVIRO_CLI. Toggling goes through ITrayStateService and the direct calls through IVpnService,
 * and the toggle fails while signed out. The quit test reads the raw watch-bus stream over the
 * local API pipe to see the daemon close it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Ixviro.Desktop.DI;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixviro.Desktop.Tests
{
    /// <summary>
    /// Connect and disconnect through the ixviro CLI stand-in (J5), and quit (J12).
    /// </summary>
    public class VpnAndQuitTests
    {
        [Fact]
        public async Task ToggleConnectsAndDisconnectsWhenSignedIn()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();
            await StandIn.LogInAsync(host.Services, "alice@corp.example");
            var seen = new List<VpnConnectionStatus>();
            // The handler records each VpnStateChanged, so one toggle must raise exactly one
            // Connected event.
            trayState.VpnStateChanged += (_, state) => seen.Add(state.ConnectionStatus);

            await trayState.SendVpnToggleAsync(isConnected: false);
            Assert.Equal(VpnConnectionStatus.Connected, trayState.CurrentVpnState.ConnectionStatus);
            Assert.Equal(new[] { VpnConnectionStatus.Connected }, seen);

            // isConnected is the state before the toggle, so true disconnects.
            await trayState.SendVpnToggleAsync(isConnected: true);
            Assert.Equal(VpnConnectionStatus.Disconnected, trayState.CurrentVpnState.ConnectionStatus);
        }

        [Fact]
        public async Task ToggleThrowsTheDaemonsMessageWhenSignedOut()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();

            // The daemon's refusal text reaches the caller inside an InvalidOperationException,
            // and the VPN stays disconnected afterwards.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => trayState.SendVpnToggleAsync(isConnected: false));

            Assert.Contains("not signed in", error.Message);
            await trayState.RequestVpnStatusAsync();
            Assert.Equal(VpnConnectionStatus.Disconnected, trayState.CurrentVpnState.ConnectionStatus);
        }

        [Fact]
        public async Task VpnServiceReturnsTheStateTheDaemonThenReports()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            await StandIn.LogInAsync(host.Services, "alice@corp.example");
            var vpn = host.Services.GetRequiredService<IVpnService>();

            Assert.Equal(VpnConnectionStatus.Connected, (await vpn.StartAsync()).ConnectionStatus);
            Assert.Equal(VpnConnectionStatus.Connected, (await vpn.GetStatusAsync()).ConnectionStatus);
            Assert.Equal(VpnConnectionStatus.Disconnected, (await vpn.StopAsync()).ConnectionStatus);
        }

        [Fact]
        public async Task QuitEndsAnOpenBusStream()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            using var client = host.Services.GetRequiredService<LocalApiHttpClientFactory>().CreatePipeClient();
            // With ResponseHeadersRead the call returns as soon as the headers arrive, so the
            // open-ended bus body can be read line by line. Its first line already carries the
            // backend state.
            using var response = await client.GetAsync("localapi/v0/watch-bus", HttpCompletionOption.ResponseHeadersRead);
            using var bus = new StreamReader(await response.Content.ReadAsStreamAsync());
            Assert.Contains("backend_state", await bus.ReadLineAsync());

            await host.Services.GetRequiredService<ITrayStateService>().SendQuitAsync();

            // Null means the stream has ended. WaitAsync turns a hang into a TimeoutException
            // after ten seconds.
            Assert.Null(await bus.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
