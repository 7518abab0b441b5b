/*
 * Drives sign-in, restore at startup, logout and the watch bus through a real AppHost, against the
 * daemon process of StandIn. StandIn.CompleteSignInPageAsync plays the browser step: it opens the
 * sign-in URL taken from the tray status, with an email query. The daemon's page completes sign-in
 * only for an email containing '@'; for anything else it returns its form. Login state is read
 * from ITrayStateService, either awaited from a call or polled with StandIn.Until, which retries
 * for up to ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Ixviro.Desktop.DI;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixviro.Desktop.Tests
{
    /// <summary>
    /// Log in (J3), restore at start (J2), log out (J4) and live status (J6), through AppHost
    /// against the daemon stand-in.
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public async Task LoginOpensSignInAndEndsLoggedInAsThePagesEmail()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();

            // LoginAsync is not awaited yet because it finishes only once the page is completed.
            // The test first polls for the URL that the status exposes in the meantime.
            var login = host.Services.GetRequiredService<IAuthService>().LoginAsync();
            await StandIn.Until(() => Task.FromResult(trayState.CurrentLoginState.InteractiveLoginUrl is not null));
            var url = trayState.CurrentLoginState.InteractiveLoginUrl!;

            // A blank email makes the page answer with its form instead of completing sign-in. The
            // login therefore stays pending and the same URL can be used for the next attempt.
            var form = await StandIn.CompleteSignInPageAsync(url, " ");
            Assert.Contains("<form", form);
            await trayState.RequestStatusAsync();
            Assert.False(trayState.CurrentLoginState.IsLoggedIn);

            await StandIn.CompleteSignInPageAsync(url, "alice@corp.example");
            var state = await login;

            Assert.True(state.IsLoggedIn);
            Assert.Equal("alice@corp.example", state.Email);
            Assert.Equal("alice", state.UserName);
            Assert.Equal("corp.example", state.Domain);
            Assert.EndsWith(".corp.example.", state.HostName);
            Assert.Equal(2, state.IxviroIps.Length);
            Assert.True(state.HasIps);
            Assert.Null(state.InteractiveLoginUrl);
        }

        [Fact]
        public async Task StartupWithASavedTokenRestoresTheDaemonsSignIn()
        {
            using var standIn = await StandIn.StartAsync();
            // A first AppHost signs in, saves a token and is disposed. The daemon process keeps
            // running, so its sign-in outlives that app.
            using (var first = new AppHost())
            {
                await StandIn.LogInAsync(first.Services, "alice@corp.example");
                await first.Services.GetRequiredService<TokenStore>().SaveAsync("saved-token");
            }

            // The steps of MainWindow.InitializeAsync.
            using var host = new AppHost();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();
            await trayState.StartAsync();
            // The bus must first report a backend state of Running or NeedsLogin before
            // AuthService.InitializeAsync is called.
            await StandIn.Until(() => Task.FromResult(trayState.CurrentLoginState.BackendState is "Running" or "NeedsLogin"));
            await host.Services.GetRequiredService<IAuthService>().InitializeAsync();
            await trayState.RequestStatusAsync();

            var state = trayState.CurrentLoginState;
            Assert.True(state.IsLoggedIn);
            Assert.Equal("alice@corp.example", state.Email);
            Assert.Equal("Running", state.BackendState);
            // Restoring must leave the saved token in place, whereas logout in the next test
            // clears it.
            Assert.Equal("saved-token", await host.Services.GetRequiredService<TokenStore>().LoadAsync());
        }

        [Fact]
        public async Task LogoutSignsOutClearsTheTokenAndDisconnects()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();
            var tokens = host.Services.GetRequiredService<TokenStore>();
            await StandIn.LogInAsync(host.Services, "alice@corp.example");
            await tokens.SaveAsync("saved-token");
            // isConnected names the current state, so false asks to connect. The test connects
            // first so that logout can be seen to disconnect.
            await trayState.SendVpnToggleAsync(isConnected: false);
            Assert.Equal(VpnConnectionStatus.Connected, trayState.CurrentVpnState.ConnectionStatus);

            await host.Services.GetRequiredService<IAuthService>().LogoutAsync();
            // The VPN state is refreshed explicitly before the assertions rather than waited for.
            await trayState.RequestVpnStatusAsync();

            Assert.False(trayState.CurrentLoginState.IsLoggedIn);
            Assert.Null(trayState.CurrentLoginState.Email);
            Assert.Null(await tokens.LoadAsync());
            Assert.Equal(VpnConnectionStatus.Disconnected, trayState.CurrentVpnState.ConnectionStatus);
        }

        [Fact]
        public async Task BusRaisesLoginChangesAndRepeatedStatusRaisesNothing()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();
            var seen = new List<LoginState>();
            // The handler may run off the test's thread, so every access to the list takes its
            // lock.
            trayState.LoginStateChanged += (_, state) => { lock (seen) seen.Add(state); };
            await trayState.StartAsync();
            // Waiting for NeedsLogin shows the bus has delivered its first state before login is
            // posted.
            await StandIn.Until(() => Task.FromResult(trayState.CurrentLoginState.BackendState == "NeedsLogin"));

            // What AuthService's login call does, without asking for status afterwards.
            using (var client = host.Services.GetRequiredService<LocalApiHttpClientFactory>().CreatePipeClient())
            {
                (await client.PostAsync("localapi/v0/login", null)).EnsureSuccessStatusCode();
            }
            // The sign-in URL can reach the tray only by the bus, since no status request follows
            // the raw login post.
            await StandIn.Until(() => Task.FromResult(trayState.CurrentLoginState.InteractiveLoginUrl is not null));
            await StandIn.CompleteSignInPageAsync(trayState.CurrentLoginState.InteractiveLoginUrl!, "bob@corp.example");
            await StandIn.Until(() => Task.FromResult(trayState.CurrentLoginState.IsLoggedIn));
            lock (seen) Assert.Contains(seen, s => s.IsLoggedIn && s.Email == "bob@corp.example");

            int count;
            lock (seen) count = seen.Count;
            // Two status requests that find nothing changed must raise no LoginStateChanged event,
            // so the count taken before them stays the same.
            await trayState.RequestStatusAsync();
            await trayState.RequestStatusAsync();
            lock (seen) Assert.Equal(count, seen.Count);
        }
    }
}
