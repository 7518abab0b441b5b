using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixviro.Desktop.DI;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Logging;
using Ixviro.Desktop.Services.Auth;
using Ixviro.Desktop.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixviro.Desktop.Tests
{
    /// <summary>
    /// Sign-in tokens from a link (J10) and from token.dat (J11), the token rule they share, and
    /// the client log (J13).
    /// </summary>
    public class TokenAndLogTests
    {
        [Fact]
        public async Task FirstInstanceKeepsItsLinkTokenAndALaterOneRelaysItsOwn()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var tokens = host.Services.GetRequiredService<TokenStore>();
            var received = new List<string>();
            try
            {
                var linkToken = TokenRelay.ExtractToken(new[] { "SolnoNor.exe", "ixviro://signin?token=link-token" });
                // The first TryCreateSingleton succeeds for the link token. The received list
                // later shows that this token reaches the handler registered next, ahead of any
                // relayed one.
                Assert.True(TokenRelay.TryCreateSingleton(linkToken));
                // App's handler: AuthenticateAsync on the IAuthService of the host.
                TokenRelay.RegisterHandler(async token =>
                {
                    lock (received) received.Add(token);
                    await host.Services.GetRequiredService<IAuthService>().AuthenticateAsync(token);
                });
                await StandIn.Until(async () => await tokens.LoadAsync() == "link-token");

                // A second TryCreateSingleton fails, as it would for a later app instance, and its
                // token is passed on to the registered handler.
                Assert.False(TokenRelay.TryCreateSingleton("relayed-token"));
                await StandIn.Until(async () => await tokens.LoadAsync() == "relayed-token");
                lock (received) Assert.Equal(new[] { "link-token", "relayed-token" }, received);
            }
            finally
            {
                // TokenRelay is static, so it is released here even when an assertion fails.
                TokenRelay.Dispose();
            }
        }

        [Fact]
        public async Task DroppedTokenFileIsStoredAndDeletedAndBadContentOnlyDeleted()
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var tokens = host.Services.GetRequiredService<TokenStore>();
            using var watcher = new TokenFileWatcher(
                host.Services.GetRequiredService<IAuthService>(), host.Services.GetRequiredService<ITrayStateService>());
            await watcher.StartAsync();
            var tokenFile = Path.Combine(StandIn.IxviroFolder, "token.dat");

            await File.WriteAllTextAsync(tokenFile, "file-token\n");
            // The trailing newline is dropped, so file-token\n is stored as file-token, and the
            // file is deleted once read.
            await StandIn.Until(async () => !File.Exists(tokenFile) && await tokens.LoadAsync() == "file-token");

            await File.WriteAllTextAsync(tokenFile, "tab\ttoken");
            // Content with a tab is rejected: the file is still deleted, but the stored token
            // stays file-token.
            await StandIn.Until(() => Task.FromResult(!File.Exists(tokenFile)));
            Assert.Equal("file-token", await tokens.LoadAsync());
        }

        [Theory]
        [InlineData("   ")]
        [InlineData("tökén")]
        public async Task BlankOrNonAsciiTokenIsRejectedAndClearsTheStoredOne(string token)
        {
            using var standIn = await StandIn.StartAsync();
            using var host = new AppHost();
            var tokens = host.Services.GetRequiredService<TokenStore>();
            await tokens.SaveAsync("old-token");

            // Both inputs break the shared token rule: three spaces are blank, and tökén has
            // non-ASCII letters.
            var state = await host.Services.GetRequiredService<IAuthService>().AuthenticateAsync(token);

            Assert.False(state.IsLoggedIn);
            Assert.Null(await tokens.LoadAsync());
        }

        [Fact]
        public void ClientLogWritesTheCategoryAndTheExceptionMessage()
        {
            ClientLogger.Log("LogTest", "first line");
            ClientLogger.Log("LogTest", "second line", new InvalidOperationException("boom"));

            // IxviroFolder resolves under XDG_DATA_HOME, which StandIn's module initializer sets
            // to a fresh temporary folder.
            var log = File.ReadAllText(Path.Combine(StandIn.IxviroFolder, "client.log"));
            Assert.Contains("[LogTest] first line", log);
            Assert.Contains("[LogTest] second line", log);
            Assert.Contains("InvalidOperationException: boom", log);
        }
    }
}
