using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Ixviro.Desktop.Configuration;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixviro.Desktop.Tests
{
    /// <summary>
    /// Starts the daemon stand-in of stubs/ on a pipe name and port of its own, and points the
    /// app's settings at it through the environment, as a user would.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ixviro-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        [ModuleInitializer]
        internal static void PointSettingsAtTestFolders()
        {
            // GetFolderPath answers "" for a folder that does not exist.
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Environment.SetEnvironmentVariable("IXVIRO_CLI", typeof(StandIn).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "StandInPath").Value);
        }

        private StandIn(Process process) => _process = process;

        public static string IxviroFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixviro");

        public static async Task<StandIn> StartAsync()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("IXVIRO_LOCALAPI_PIPE", "ixviro-test-" + Guid.NewGuid().ToString("N")[..8]);
            Environment.SetEnvironmentVariable("IXVIRO_SIGNIN_PORT", port.ToString());
            await new TokenStore().ClearAsync();

            var standIn = new StandIn(Process.Start(new ProcessStartInfo(new AppConfig().IxviroCliPath) { RedirectStandardOutput = true })!);
            using var client = new LocalApiHttpClientFactory(new AppConfig()).CreatePipeClient();
            await Until(async () => (await client.GetAsync("localapi/v0/status")).IsSuccessStatusCode);
            return standIn;
        }

        /// <summary>
        /// What the person in the browser does: opens the sign-in page with an email.
        /// </summary>
        public static async Task<string> CompleteSignInPageAsync(string url, string email)
        {
            using var browser = new HttpClient();
            return await browser.GetStringAsync(url + "?email=" + Uri.EscapeDataString(email));
        }

        /// <summary>
        /// Logs in through AuthService, completing the sign-in page once it offers its URL.
        /// </summary>
        public static async Task<LoginState> LogInAsync(IServiceProvider services, string email)
        {
            var trayState = services.GetRequiredService<ITrayStateService>();
            var login = services.GetRequiredService<IAuthService>().LoginAsync();
            await Until(() => Task.FromResult(trayState.CurrentLoginState.InteractiveLoginUrl is not null));
            await CompleteSignInPageAsync(trayState.CurrentLoginState.InteractiveLoginUrl!, email);
            return await login;
        }

        /// <summary>
        /// Waits up to ten seconds for the condition; failed attempts count as false.
        /// </summary>
        public static async Task Until(Func<Task<bool>> condition)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    if (await condition()) return;
                }
                catch (Exception) when (watch.Elapsed < TimeSpan.FromSeconds(10))
                {
                }
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "condition not met within 10 s");
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
