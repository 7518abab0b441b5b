/*
 * Drives sign-in and sign-out for the desktop client by combining local API calls over a pipe
 * client with status requests to the tray state service, and reads CurrentLoginState again after
 * each request. Login triggers the backend's login endpoint, opens the interactive URL in the
 * default browser and polls status until signed in, retrying the endpoint while no URL has
 * appeared. Tokens pass through AuthenticateTokenAsync, which sanitizes, saves and publishes them.
 * Logout calls the API, clears the stored token and profile, then polls until the backend reports
 * signed out. A LoginStateChanged handler starts a background profile load whenever a signed-in
 * state lacks user name, email or domain.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Configuration;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Models.HashiBus;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;
using Ixviro.Desktop.Logging;

namespace Ixviro.Desktop.Services.Auth
{
    internal sealed class AuthService : IAuthService
    {
        private readonly ITrayStateService _trayStateService;
        private readonly TokenStore _tokenStore;
        private readonly AppConfig _config;
        private readonly INotificationService _notificationService;
        private readonly LocalApiHttpClientFactory _localApiClientFactory;
        /// <summary>
        /// Guards _pendingInteractiveOpen. LoginAsync sets it true before looking for a login URL.
        /// Every path that opens the browser, logs out, or receives a state that does not need
        /// login sets it false again.
        /// </summary>
        private readonly object _pendingLock = new();
        private bool _pendingInteractiveOpen;
        /// <summary>
        /// Each semaphore admits one holder. Callers use WaitAsync(0), so a second caller gets an
        /// immediate false instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _profileRefreshSemaphore = new(1, 1);
        private readonly SemaphoreSlim _loginSemaphore = new(1, 1);
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
        };
        /// <summary>
        /// Login polls every 0.5 s for up to 600 s, about 1200 status checks. Logout polls every
        /// 0.5 s for up to 15 s, about 30 checks.
        /// </summary>
        private static readonly TimeSpan LoginPollInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan LoginPollTimeout = TimeSpan.FromSeconds(600);
        private static readonly TimeSpan LogoutPollInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan LogoutPollTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// _profileLoaded becomes true once a signed-in state already carries user name, email and
        /// domain. _profileRefreshing marks a running EnsureProfileLoadedAsync so
        /// OnLoginStateChanged does not start another.
        /// </summary>
        private volatile bool _profileLoaded;
        private volatile bool _profileRefreshing;

        public AuthService(
            ITrayStateService trayStateService,
            TokenStore tokenStore,
            AppConfig config,
            INotificationService notificationService,
            LocalApiHttpClientFactory localApiClientFactory)
        {
            _trayStateService = trayStateService;
            _tokenStore = tokenStore;
            _config = config;
            _notificationService = notificationService;
            _localApiClientFactory = localApiClientFactory;
            // Every state the tray service publishes passes through OnLoginStateChanged, which is
            // where background profile loading is triggered.
            _trayStateService.LoginStateChanged += OnLoginStateChanged;
        }

        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            ClientLogger.Log("Auth", "InitializeAsync: starting");
            var token = await _tokenStore.LoadAsync().ConfigureAwait(false);
            // Without a token only a status request is made. With one, the startup path
            // authenticates it, which may also open the browser for node registration.
            if (string.IsNullOrWhiteSpace(token))
            {
                ClientLogger.Log("Auth", "InitializeAsync: no token found, requesting status only");
                // Notify UI that there is no token present so actions that require a token are disabled
                _trayStateService.SetTokenPresence(false);
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                return;
            }

            ClientLogger.Log("Auth", $"InitializeAsync: token loaded (length={token.Length})");
            // Notify UI a token is present (may enable sign-out)
            _trayStateService.SetTokenPresence(true);
            // isStartup true suppresses the error notification if the stored token fails
            // sanitization.
            await AuthenticateTokenAsync(token, isStartup: true, cancellationToken).ConfigureAwait(false);
        }

        public async Task<LoginState> LoginAsync(CancellationToken cancellationToken = default)
        {
            // Zero timeout: if another login holds the semaphore, this call does not wait. It
            // returns the current state and re-opens its interactive URL if one is known.
            if (!await _loginSemaphore.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                var inProgress = _trayStateService.CurrentLoginState;
                if (!string.IsNullOrWhiteSpace(inProgress.InteractiveLoginUrl))
                {
                    ClientLogger.Log("Auth", "LoginAsync: already in progress, re-opening browser tab");
                    TryOpenBrowser(inProgress.InteractiveLoginUrl);
                }
                else
                {
                    ClientLogger.Log("Auth", "LoginAsync: already in progress, ignoring duplicate call");
                }
                return inProgress;
            }
            try
            {
                // Status is refreshed first so the IsLoggedIn check below uses current backend
                // data. A user who is already signed in skips straight to the final refresh.
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                var state = _trayStateService.CurrentLoginState;

                if (!state.IsLoggedIn)
                {
                    var browserAlreadyOpened = false;
                    lock (_pendingLock)
                    {
                        _pendingInteractiveOpen = true;
                    }

                    // Always call /localapi/v0/login to ensure hashi-net starts the
                    // auth flow.
                    ClientLogger.Log("Auth", "LoginAsync: Calling /localapi/v0/login to trigger backend auth flow");
                    HashiStatusResponse? loginStatus = null;
                    // A failed login call is only logged. The flow then falls back to the URL in
                    // state or to polling, and polling retries the call.
                    try
                    {
                        loginStatus = await CallLoginApiAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        ClientLogger.Log("Auth", $"LoginAsync: /localapi/v0/login failed: {ex.Message}");
                    }

                    // If hashi-net says Running with no interactive URL, we are done.
                    if (loginStatus != null &&
                        string.Equals(loginStatus.BackendState, "Running", StringComparison.OrdinalIgnoreCase) &&
                        string.IsNullOrWhiteSpace(loginStatus.InteractiveLoginUrl))
                    {
                        ClientLogger.Log("Auth", "LoginAsync: Backend already Running, skipping interactive login");
                        lock (_pendingLock) { _pendingInteractiveOpen = false; }
                        await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                        await _trayStateService.RequestVpnStatusAsync().ConfigureAwait(false);
                        return _trayStateService.CurrentLoginState;
                    }

                    // Prefer the URL returned by /localapi/v0/login directly.
                    var directUrl = loginStatus?.InteractiveLoginUrl;
                    // Priority order: the URL from the login response, then the URL already in
                    // state, otherwise none and polling waits for one to appear.
                    if (!string.IsNullOrWhiteSpace(directUrl))
                    {
                        ClientLogger.Log("Auth", $"LoginAsync: Opening fresh login URL from API: {directUrl}");
                        TryOpenBrowser(directUrl);
                        browserAlreadyOpened = true;
                        lock (_pendingLock) { _pendingInteractiveOpen = false; }
                    }
                    else if (!string.IsNullOrWhiteSpace(state.InteractiveLoginUrl))
                    {
                        // Fallback: URL from the current login state.
                        ClientLogger.Log("Auth", $"LoginAsync: Opening existing InteractiveLoginUrl from state: {state.InteractiveLoginUrl}");
                        TryOpenBrowser(state.InteractiveLoginUrl);
                        browserAlreadyOpened = true;
                        lock (_pendingLock) { _pendingInteractiveOpen = false; }
                    }
                    else
                    {
                        ClientLogger.Log("Auth", "LoginAsync: No login URL available yet, waiting for HashiBus update.");
                    }

                    // Returns on sign-in, on a Running backend after a retry, or on timeout
                    // without throwing; only cancellation escapes as an exception.
                    await PollForLoginCompletionAsync(browserAlreadyOpened, cancellationToken).ConfigureAwait(false);
                }
                // Whether polling succeeded or timed out, the returned state is the latest status,
                // so callers must check IsLoggedIn themselves.
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                await _trayStateService.RequestVpnStatusAsync().ConfigureAwait(false);
                return _trayStateService.CurrentLoginState;
            }
            catch (Exception ex)
            {
                // Logged and rethrown; the finally block still releases the semaphore so a later
                // login can proceed.
                ClientLogger.Log("Auth", "Login error", ex);
                throw;
            }
            finally
            {
                _loginSemaphore.Release();
            }
        }



        /// <summary>
        /// Posts to the login endpoint and maps the JSON reply onto the two fields of
        /// HashiStatusResponse. A non-success status throws HttpRequestException from
        /// EnsureSuccessStatusCode. A body that is the JSON literal null yields null.
        /// </summary>
        private async Task<HashiStatusResponse?> CallLoginApiAsync(CancellationToken cancellationToken)
        {
            using var httpClient = _localApiClientFactory.CreatePipeClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, "localapi/v0/login");
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<HashiStatusResponse>(json, JsonOptions);
        }

        private async Task PollForLoginCompletionAsync(bool browserAlreadyOpened, CancellationToken cancellationToken)
        {
            ClientLogger.Log("Auth", $"PollForLoginCompletion: starting (interval={LoginPollInterval.TotalSeconds}s, timeout={LoginPollTimeout.TotalSeconds}s, browserAlreadyOpened={browserAlreadyOpened})");
            var deadline = DateTime.UtcNow + LoginPollTimeout;
            var browserOpened = browserAlreadyOpened;
            // MinValue makes the first loop iteration retry the login endpoint at once if no
            // browser is open yet. After that, retries are at least 10 s apart, so at most about
            // 60 happen within the 600 s timeout.
            var lastLoginApiRetry = DateTime.MinValue;
            var loginApiRetryInterval = TimeSpan.FromSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                var state = _trayStateService.CurrentLoginState;
                if (state.IsLoggedIn)
                {
                    ClientLogger.Log("Auth", "PollForLoginCompletion: login detected");
                    return;
                }

                // Safety net: if we have not opened the browser yet but the status API
                // now returns an InteractiveLoginUrl, open it now.
                if (!browserOpened && !string.IsNullOrWhiteSpace(state.InteractiveLoginUrl))
                {
                    ClientLogger.Log("Auth", $"PollForLoginCompletion: InteractiveLoginUrl available, opening browser: {state.InteractiveLoginUrl}");
                    TryOpenBrowser(state.InteractiveLoginUrl);
                    browserOpened = true;
                    lock (_pendingLock) { _pendingInteractiveOpen = false; }
                }

                // If the browser has not been opened yet, periodically retry
                // /localapi/v0/login.
                if (!browserOpened && (DateTime.UtcNow - lastLoginApiRetry) > loginApiRetryInterval)
                {
                    lastLoginApiRetry = DateTime.UtcNow;
                    ClientLogger.Log("Auth", "PollForLoginCompletion: retrying /localapi/v0/login");
                    try
                    {
                        var loginStatus = await CallLoginApiAsync(cancellationToken).ConfigureAwait(false);
                        if (loginStatus != null)
                        {
                            var retryUrl = loginStatus.InteractiveLoginUrl;
                            if (!string.IsNullOrWhiteSpace(retryUrl))
                            {
                                ClientLogger.Log("Auth", $"PollForLoginCompletion: /localapi/v0/login retry returned URL, opening browser");
                                TryOpenBrowser(retryUrl);
                                browserOpened = true;
                                lock (_pendingLock) { _pendingInteractiveOpen = false; }
                            }
                            else if (string.Equals(loginStatus.BackendState, "Running", StringComparison.OrdinalIgnoreCase))
                            {
                                ClientLogger.Log("Auth", "PollForLoginCompletion: backend is Running after retry, stopping poll");
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ClientLogger.Log("Auth", $"PollForLoginCompletion: /localapi/v0/login retry failed: {ex.Message}");
                    }
                }

                // The delay honours cancellation by throwing TaskCanceledException, which
                // propagates out of LoginAsync.
                await Task.Delay(LoginPollInterval, cancellationToken).ConfigureAwait(false);
            }
            ClientLogger.Log("Auth", $"PollForLoginCompletion: timed out after {LoginPollTimeout.TotalSeconds}s");
        }


        /// <summary>
        /// Maps only the two fields the login flow reads; any other properties in the reply are
        /// ignored.
        /// </summary>
        private sealed class HashiStatusResponse
        {
            [JsonPropertyName("interactive_login_url")]
            public string? InteractiveLoginUrl { get; set; }

            [JsonPropertyName("backend_state")]
            public string? BackendState { get; set; }
        }

        private async Task PollForLogoutCompletionAsync(CancellationToken cancellationToken)
        {
            ClientLogger.Log("Auth", $"PollForLogoutCompletion: starting (interval={LogoutPollInterval.TotalSeconds}s, timeout={LogoutPollTimeout.TotalSeconds}s)");
            var deadline = DateTime.UtcNow + LogoutPollTimeout;
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The delay comes before the first check, giving the backend half a second to
                // process the logout. On timeout the method returns quietly.
                await Task.Delay(LogoutPollInterval, cancellationToken).ConfigureAwait(false);
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                if (!_trayStateService.CurrentLoginState.IsLoggedIn)
                {
                    ClientLogger.Log("Auth", "PollForLogoutCompletion: logout detected");
                    return;
                }
            }
            ClientLogger.Log("Auth", $"PollForLogoutCompletion: timed out after {LogoutPollTimeout.TotalSeconds}s");
        }

        public async Task<LoginState> AuthenticateAsync(string token, CancellationToken cancellationToken = default)
        {
            // Called from outside startup, so an invalid token here does show the error
            // notification.
            return await AuthenticateTokenAsync(token, isStartup: false, cancellationToken).ConfigureAwait(false);
        }

        public async Task<LoginState> RefreshStatusAsync(CancellationToken cancellationToken = default)
        {
            await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
            await _trayStateService.RequestVpnStatusAsync().ConfigureAwait(false);
            // Cancellation is checked only after both requests, so a cancelled token does not stop
            // them from running.
            cancellationToken.ThrowIfCancellationRequested();
            return _trayStateService.CurrentLoginState;
        }

        public async Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            // A failing logout call is logged and ignored, so local sign-out still happens.
            try
            {
                using (var httpClient = _localApiClientFactory.CreatePipeClient())
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, "localapi/v0/logout"))
                    using (var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                    }
                    ClientLogger.Log("Auth", "Logout API call success");
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Log("Auth", "Logout API call failed", ex);
            }

            // Local cleanup runs in this order: logout command, stored token removed, token
            // presence and profile cleared, flags reset, then the down command. Polling follows so
            // the final status request sees the signed-out state when the backend gets there in
            // time.
            await _trayStateService.SendLogoutCommandAsync().ConfigureAwait(false);
            await _tokenStore.ClearAsync().ConfigureAwait(false);
            _trayStateService.SetTokenPresence(false);
            _trayStateService.UpdateLoginProfile(false, null, null, null);
            _profileLoaded = false;
            lock (_pendingLock)
            {
                _pendingInteractiveOpen = false;
            }
            await _trayStateService.SendIxviroDownAsync().ConfigureAwait(false);
            await PollForLogoutCompletionAsync(cancellationToken).ConfigureAwait(false);
            await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }

        private async Task<LoginState> AuthenticateTokenAsync(string token, bool isStartup, CancellationToken cancellationToken)
        {
            // An invalid token erases the stored token and marks no token present. A valid one is
            // published as present, the profile is marked signed in with null fields, and the
            // token is saved before status is refreshed.
            var sanitized = SanitizeToken(token);

            if (sanitized is null)
            {
                ClientLogger.Log("Auth", "Token is invalid after sanitization. Skipping authentication.");
                await _tokenStore.ClearAsync().ConfigureAwait(false);
                _profileLoaded = false;
                // Indicate no token is present in UI
                _trayStateService.SetTokenPresence(false);
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                if (!isStartup)
                {
                    // Only non-startup calls notify, so a bad stored token at launch shows up only
                    // in the log.
                    _notificationService.ShowErrorAsync("Ixviro", "認証に失敗しました");
                }

                return _trayStateService.CurrentLoginState;
            }

            ClientLogger.Log("Auth", "Post-auth: applying state updates");
            _trayStateService.SetTokenPresence(true);
            _trayStateService.UpdateLoginProfile(true, null, null, null);
            await _tokenStore.SaveAsync(sanitized).ConfigureAwait(false);
            ClientLogger.Log("Auth", "Post-auth: state applied, requesting status refresh");
            await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
            var state = _trayStateService.CurrentLoginState;

            lock (_pendingLock)
            {
                // Only startup-style calls open the browser here, and EnsureProfileLoadedAsync
                // counts as one. The browser is launched while the lock is held.
                if (isStartup && !state.IsLoggedIn && !string.IsNullOrWhiteSpace(state.InteractiveLoginUrl))
                {
                    ClientLogger.Log("Auth", "Desktop auth complete, opening InteractiveLoginUrl for node registration");
                    TryOpenBrowser(state.InteractiveLoginUrl);
                    _pendingInteractiveOpen = false;
                }
            }

            return state;
        }

        /// <summary>
        /// Trims, then rejects any character outside printable ASCII 32–126. A trailing newline is
        /// trimmed away and the token passes. An inner tab (code 9) yields null. Inner spaces are
        /// allowed.
        /// </summary>
        private static string? SanitizeToken(string? token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            string trimmed = token.Trim();
            foreach (char ch in trimmed)
            {
                if (ch < 32 || ch > 126)
                {
                    return null;
                }
            }

            return trimmed;
        }



        private void OnLoginStateChanged(object? sender, LoginState state)
        {
            var backendNeedsLogin = BackendNeedsLogin(state);

            lock (_pendingLock)
            {
                // Any state that does not need login clears the pending flag.
                if (!backendNeedsLogin)
                {
                    _pendingInteractiveOpen = false;
                }
            }

            // Signing out resets _profileLoaded so the next sign-in loads the profile again.
            if (!state.IsLoggedIn)
            {
                _profileLoaded = false;
                return;
            }

            if (!NeedsProfileData(state))
            {
                _profileLoaded = true;
                return;
            }

            // Both flags are read without the semaphore. EnsureProfileLoadedAsync's own
            // WaitAsync(0) drops any duplicate start that gets past this check.
            if (!_profileLoaded && !_profileRefreshing)
            {
                // Started on the thread pool and not awaited; EnsureProfileLoadedAsync catches its
                // own exceptions.
                Task.Run(() => EnsureProfileLoadedAsync());
            }
        }

        private async Task EnsureProfileLoadedAsync()
        {
            ClientLogger.Log("Auth", "EnsureProfileLoadedAsync: requested");
            if (!await _profileRefreshSemaphore.WaitAsync(0).ConfigureAwait(false))
            {
                ClientLogger.Log("Auth", "EnsureProfileLoadedAsync: another refresh in progress, skipping");
                return;
            }

            _profileRefreshing = true;
            try
            {
                var token = await _tokenStore.LoadAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(token))
                {
                    ClientLogger.Log("Auth", "EnsureProfileLoadedAsync: no token available");
                    return;
                }

                ClientLogger.Log("Auth", "EnsureProfileLoadedAsync: token loaded, authenticating");
                // Re-runs the token path with isStartup true and no cancellation. A failing token
                // therefore shows no notification, and the browser may open for node registration.
                await AuthenticateTokenAsync(token, isStartup: true, CancellationToken.None).ConfigureAwait(false);
                ClientLogger.Log("Auth", "EnsureProfileLoadedAsync: authentication completed");
            }
            catch (Exception ex)
            {
                ClientLogger.Log("Auth", "Profile refresh failed", ex);
            }
            finally
            {
                // The flag is cleared before release, so a state event arriving after release can
                // start another load.
                _profileRefreshing = false;
                _profileRefreshSemaphore.Release();
            }
        }

        private static bool NeedsProfileData(LoginState state)
        {
            return string.IsNullOrWhiteSpace(state.UserName) ||
                   string.IsNullOrWhiteSpace(state.Email) ||
                   string.IsNullOrWhiteSpace(state.Domain);
        }

        /// <summary>
        /// A null state counts as needing login. Otherwise BackendState is parsed
        /// case-insensitively into HashiBusState, and only NeedsLogin counts. If it does not parse,
        /// for example because it is null or an unknown name, the result falls back to not being
        /// logged in.
        /// </summary>
        private static bool BackendNeedsLogin(LoginState state)
        {
            if (state is null)
            {
                return true;
            }

            if (Enum.TryParse<HashiBusState>(state.BackendState, true, out var parsed))
            {
                return parsed == HashiBusState.NeedsLogin;
            }

            return !state.IsLoggedIn;
        }

        /// <summary>
        /// Appends platform=desktop unless the URL already contains platform=. The separator is ?
        /// when the URL has no query and &amp; when it has one. UseShellExecute hands the URL to
        /// the system's default handler. A string that is not an absolute URI makes new Uri throw;
        /// this is logged and nothing opens.
        /// </summary>
        private static void TryOpenBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                var uri = new Uri(url);
                var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
                if (!url.Contains("platform="))
                {
                    url = url + separator + "platform=desktop";
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                ClientLogger.Log("Auth", "Failed to open browser", ex);
            }
        }
    }
}
