using System;
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Logging;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;

namespace Ixviro.Desktop.Services
{
    /// <summary>
    /// Keeps the tray's login and VPN state in step with the daemon: a background loop follows
    /// its watch-bus, and status requests refresh on demand. Events are raised only on a change.
    /// </summary>
    internal sealed class TrayStateService : ITrayStateService, IDisposable
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);
        private readonly LocalApiHttpClientFactory _localApiClientFactory;
        private readonly IxviroCliService _cliService;
        private readonly CancellationTokenSource _disposeCts = new();
        private readonly object _stateLock = new();
        private LoginState _loginState = LoginState.Empty;
        private VpnState _vpnState = VpnState.Disconnected;
        private int _busStarted;

        public TrayStateService(LocalApiHttpClientFactory localApiClientFactory, IxviroCliService cliService)
        {
            _localApiClientFactory = localApiClientFactory;
            _cliService = cliService;
        }

        public event EventHandler<LoginState>? LoginStateChanged;
        public event EventHandler<VpnState>? VpnStateChanged;

        public LoginState CurrentLoginState
        {
            get { lock (_stateLock) return _loginState; }
        }

        public VpnState CurrentVpnState
        {
            get { lock (_stateLock) return _vpnState; }
        }

        /// <summary>
        /// Starts the bus loop once and returns at once.
        /// </summary>
        public Task StartAsync()
        {
            if (Interlocked.Exchange(ref _busStarted, 1) == 0)
            {
                _ = Task.Run(() => WatchBusAsync(_disposeCts.Token));
            }
            return Task.CompletedTask;
        }

        private async Task WatchBusAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var httpClient = _localApiClientFactory.CreatePipeClient();
                    httpClient.Timeout = Timeout.InfiniteTimeSpan;
                    using var response = await httpClient.GetAsync("localapi/v0/watch-bus", HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false));
                    ClientLogger.Log("Bus", "connected");
                    while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var status = JsonSerializer.Deserialize<StatusResponse>(line);
                        if (status is null) continue;
                        ApplyLoginState(status);
                        ApplyVpnState(status);
                    }
                    ClientLogger.Log("Bus", "stream ended");
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    ClientLogger.Log("Bus", $"watch failed: {ex.Message}");
                }

                try
                {
                    await Task.Delay(ReconnectDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        public async Task RequestStatusAsync()
        {
            ApplyLoginState(await GetStatusAsync().ConfigureAwait(false));
        }

        public async Task RequestVpnStatusAsync()
        {
            ApplyVpnState(await GetStatusAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Throws when the daemon cannot be reached. Callers catch it.
        /// </summary>
        private async Task<StatusResponse> GetStatusAsync()
        {
            using var httpClient = _localApiClientFactory.CreatePipeClient();
            var status = await httpClient.GetFromJsonAsync<StatusResponse>("localapi/v0/status").ConfigureAwait(false);
            return status ?? throw new InvalidOperationException("empty status response");
        }

        /// <summary>
        /// A non-zero exit of the tool throws with its message. MainWindow.ToggleVpn shows the
        /// failure notice.
        /// </summary>
        public async Task SendVpnToggleAsync(bool isConnected)
        {
            var command = isConnected ? "down" : "up";
            var result = await _cliService.IxviroAsync(command).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException($"ixviro {command} failed: exit={result.ExitCode}, stderr={result.StandardError}");
            }
            await RequestVpnStatusAsync().ConfigureAwait(false);
        }

        public async Task SendIxviroDownAsync()
        {
            try
            {
                var result = await _cliService.IxviroAsync("down").ConfigureAwait(false);
                if (result.ExitCode != 0)
                {
                    ClientLogger.Log("VPN", $"ixviro down failed: exit={result.ExitCode}, stderr={result.StandardError}");
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Log("VPN", $"ixviro down exception: {ex.Message}");
            }
        }

        /// <summary>
        /// A failure is only logged, so AuthService.LogoutAsync always goes on to clear the local
        /// sign-in.
        /// </summary>
        public async Task SendLogoutCommandAsync()
        {
            try
            {
                await PostAsync("localapi/v0/logout").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ClientLogger.Log("Bus", $"logout command failed: {ex.Message}");
            }
        }

        public Task SendQuitAsync() => PostAsync("localapi/v0/quit");

        private async Task PostAsync(string path)
        {
            using var httpClient = _localApiClientFactory.CreatePipeClient();
            using var response = await httpClient.PostAsync(path, null).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        public void SetTokenPresence(bool hasToken)
        {
            ClientLogger.Log("Bus", $"token present={hasToken}");
        }

        public void UpdateLoginProfile(bool isLoggedIn, string? userName, string? email, string? domain)
        {
            SetLoginState(current => current.With(isLoggedIn, userName, email, domain, useNullValues: !isLoggedIn));
        }

        private void ApplyLoginState(StatusResponse status)
        {
            var ips = status.IxviroIps is null ? ImmutableArray<string>.Empty : ImmutableArray.Create(status.IxviroIps);
            var state = new LoginState(status.LoggedIn, status.UserName, status.Email, status.Domain, status.HostName,
                ips, status.BackendState, status.InteractiveLoginUrl, status.NodeId, hasIps: !ips.IsEmpty);
            SetLoginState(_ => state);
        }

        private void SetLoginState(Func<LoginState, LoginState> update)
        {
            LoginState state;
            lock (_stateLock)
            {
                state = update(_loginState);
                if (state.Equals(_loginState)) return;
                _loginState = state;
            }
            LoginStateChanged?.Invoke(this, state);
        }

        private void ApplyVpnState(StatusResponse status)
        {
            var state = new VpnState(Enum.TryParse<VpnConnectionStatus>(status.VpnState, true, out var parsed)
                ? parsed
                : VpnConnectionStatus.Disconnected);
            lock (_stateLock)
            {
                if (state == _vpnState) return;
                _vpnState = state;
            }
            VpnStateChanged?.Invoke(this, state);
        }

        public void Dispose()
        {
            _disposeCts.Cancel();
            _disposeCts.Dispose();
        }

        /// <summary>
        /// The daemon's status object, as GET status and each line of the bus carry it.
        /// </summary>
        private sealed class StatusResponse
        {
            [JsonPropertyName("backend_state")] public string? BackendState { get; set; }
            [JsonPropertyName("logged_in")] public bool LoggedIn { get; set; }
            [JsonPropertyName("interactive_login_url")] public string? InteractiveLoginUrl { get; set; }
            [JsonPropertyName("user_name")] public string? UserName { get; set; }
            [JsonPropertyName("email")] public string? Email { get; set; }
            [JsonPropertyName("domain")] public string? Domain { get; set; }
            [JsonPropertyName("host_name")] public string? HostName { get; set; }
            [JsonPropertyName("ixviro_ips")] public string[]? IxviroIps { get; set; }
            [JsonPropertyName("node_id")] public long NodeId { get; set; }
            [JsonPropertyName("vpn_state")] public string? VpnState { get; set; }
        }
    }
}
