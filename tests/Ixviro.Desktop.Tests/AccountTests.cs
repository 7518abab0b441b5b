/*
 * Exercises the profile calls that MainWindow makes to add and switch accounts, against the daemon
 * process that StandIn.StartAsync launches. Each test signs in a first account with
 * StandIn.LogInAsync, then adds a second one through AddAccountAsync, which leaves the new account
 * current. The profile list and the tray status are then read back through the services of the
 * same AppHost. Tests run one at a time because StartAsync points the app at a fresh pipe and port
 * through process-wide environment variables.
 */
using System.Linq;
using System.Threading.Tasks;
using Ixviro.Desktop.DI;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Profile;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixviro.Desktop.Tests
{
    /// <summary>
    /// Add another account (J9) and switch between accounts (J8), as MainWindow calls them.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// OnAddAccountAsync's path: an empty profile, then the sign-in URL from the status.
        /// </summary>
        private static async Task AddAccountAsync(AppHost host, string email)
        {
            var trayState = host.Services.GetRequiredService<ITrayStateService>();
            // No LoginAsync call is made here, unlike in StandIn.LogInAsync: after switching to an
            // empty profile, the status alone must report logged out and still carry a sign-in
            // URL.
            Assert.True(await host.Services.GetRequiredService<IProfileService>().SwitchToEmptyProfileAsync());
            await trayState.RequestStatusAsync();
            Assert.False(trayState.CurrentLoginState.IsLoggedIn);
            Assert.NotNull(trayState.CurrentLoginState.InteractiveLoginUrl);
            await StandIn.CompleteSignInPageAsync(trayState.CurrentLoginState.InteractiveLoginUrl!, email);
        }

        [Fact]
        public async Task AddingAnAccountListsBothWithTheNewOneCurrent()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            await StandIn.LogInAsync(host.Services, "alice@one.example");

            await AddAccountAsync(host, "bob@two.example");

            var response = (await host.Services.GetRequiredService<IProfileService>().GetProfilesAsync())!;
            Assert.Equal(new[] { "alice@one.example", "bob@two.example" }, response.Profiles.Select(p => p.UserEmail));
            var current = Assert.Single(response.Profiles, p => p.IsCurrent);
            Assert.Equal("bob@two.example", current.UserEmail);
            Assert.Equal("two.example", current.Name);
            Assert.Equal(current.Id, response.CurrentProfileId);
        }

        [Fact]
        public async Task SwitchingToAnAccountMakesItCurrentAndUnknownIdsFail()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var profiles = host.Services.GetRequiredService<IProfileService>();
            var trayState = host.Services.GetRequiredService<ITrayStateService>();
            await StandIn.LogInAsync(host.Services, "alice@one.example");
            var aliceId = (await profiles.GetProfilesAsync())!.CurrentProfileId;
            await AddAccountAsync(host, "bob@two.example");

            // Switching back to the first account must show both in the profile list and, after a
            // fresh status request, in the tray's login email.
            Assert.True(await profiles.SwitchProfileAsync(aliceId));
            Assert.Equal(aliceId, (await profiles.GetProfilesAsync())!.Profiles.Single(p => p.IsCurrent).Id);
            await trayState.RequestStatusAsync();
            Assert.Equal("alice@one.example", trayState.CurrentLoginState.Email);

            // An id the daemon does not know gives false rather than an exception.
            Assert.False(await profiles.SwitchProfileAsync("no-such-profile"));
        }
    }
}
