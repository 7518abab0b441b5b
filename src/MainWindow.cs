/*
 * Runs the tray side of the desktop client: a tray icon whose left click opens a popup, kept in
 * step with login, VPN and profile state held in a shared view model. The constructor resolves
 * every service, builds the icon, subscribes to the tray-state service's login and VPN events,
 * then starts InitializeAsync on the thread pool. InitializeAsync ensures the daemon and runner,
 * waits briefly for the backend to report a state, and then starts authentication and requests
 * status. State from service events and background tasks reaches the view model and popup only
 * through RunOnDispatcher. Popup commands run as background tasks and feed back through that same
 * path, while quitting is guarded so it runs once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Extensions.DependencyInjection;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Logging;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Models;
using Ixviro.Desktop.Services.Profile;
using Ixviro.Desktop.ViewModels;

namespace Ixviro.Desktop
{
    public partial class MainWindow : Window
    {
        private readonly IServiceProvider _services;
        private readonly TrayViewModel _vm;
        private readonly ITrayStateService _trayStateService;
        private readonly INotificationService _notificationService;
        private readonly IAuthService _authService;
        private readonly IVpnService _vpnService;
        private readonly IIxviroProcessService _processService;
        private readonly IProfileService _profileService;

        // Tray icon components
        private TaskbarIcon? _trayIcon;
        /// <summary>
        /// Makes EnsureTrayIconAvailable log a missing icon once per outage; it is reset as soon as
        /// the icon is present again.
        /// </summary>
        private bool _trayIconUnavailableLogged;
        /// <summary>
        /// Created lazily on the first left click and then reused, so its callbacks are wired only
        /// once.
        /// </summary>
        private TrayPopupWindow? _popupWindow;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can flip it atomically; 1 means
        /// shutdown has started, and being static it is shared by every instance.
        /// </summary>
        private static int _isQuitting;
        private static void Log(string msg) => ClientLogger.Log("UI", msg);
        /// <summary>
        /// Optimistic VPN state set by ToggleVpn; cleared when a real VPN state arrives, when the
        /// toggle fails, or when a logged-out state is applied.
        /// </summary>
        private bool? _uiVpnConnectedOverride;
        /// <summary>
        /// Remembers the login URL last handed to the browser, so repeated status updates carrying
        /// the same URL open it only once.
        /// </summary>
        private string? _lastOpenedInteractiveLoginUrl;
        /// <summary>
        /// Login status from the previous ApplyLoginState call, compared with the new state to
        /// detect login and logout transitions.
        /// </summary>
        private bool _wasLoggedIn = false;
        /// <summary>
        /// Set at startup when a stored token exists, so the automatic re-login does not show a
        /// login-completed notification; the first false-to-true transition consumes it.
        /// </summary>
        private bool _suppressNextLoginNotifyOnce = false;
        private readonly TokenStore _tokenStore;
        /// <summary>
        /// True while InitializeAsync's login phase runs; cleared by the first non-transient login
        /// state, by logout, or at the end of InitializeAsync.
        /// </summary>
        private bool _isStartupAuthenticating = false;
        /// <summary>
        /// Whether a non-blank token was loaded at startup; together with _awaitingStartupStatus it
        /// marks empty login states as transient.
        /// </summary>
        private bool _startupTokenFound = false;
        /// <summary>
        /// True from the startup token check until a meaningful login state arrives or
        /// InitializeAsync finishes.
        /// </summary>
        private bool _awaitingStartupStatus = false;
        /// <summary>
        /// Set from the daemon startup result, and also set true when any non-empty login state
        /// arrives, since that proves the daemon answered.
        /// </summary>
        private bool _isDaemonReady = false;
        /// <summary>
        /// True only while OnLogoutClickAsync runs; it suppresses the login notification and
        /// enables the logout notification in ApplyLoginState.
        /// </summary>
        private bool _isLoggingOut = false;
        private const string LoginMenuDefaultText = "Login Ixviro";
        /// <summary>
        /// Token for the running add-account poll; a new add-account request cancels the previous
        /// one through it.
        /// </summary>
        private CancellationTokenSource? _addAccountCts;

        /// <summary>
        /// Resolves all services before InitializeComponent, so a missing registration fails before
        /// any UI exists. Any failure is logged and rethrown wrapped in InvalidOperationException.
        /// </summary>
        public MainWindow(IServiceProvider services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));
            _services = services;

            try
            {
                // Pure Manual DI resolution
                _vm = services.GetRequiredService<TrayViewModel>();
                // GetRequiredService throws when a service is not registered, and the outer catch
                // turns that into the wrapped exception.
                _trayStateService = services.GetRequiredService<ITrayStateService>();
                _notificationService = services.GetRequiredService<INotificationService>();
                _authService = services.GetRequiredService<IAuthService>();
                _vpnService = services.GetRequiredService<IVpnService>();
                _processService = services.GetRequiredService<IIxviroProcessService>();
                _profileService = services.GetRequiredService<IProfileService>();
                _tokenStore = services.GetRequiredService<TokenStore>();

                try
                {
                    Log("InitializeComponent begin");
                    InitializeComponent();
                    Log("InitializeComponent end");
                    
                    // Set up the tray icon
                    InitializeTrayIcon();
                }
                catch (Exception ex)
                {
                    Log("InitializeComponent failed: " + ex);
                    throw;
                }
                // Refreshes are queued with BeginInvoke, not run inline, so property changes
                // raised from any thread update the popup on the UI thread after the current work
                // completes.
                _vm.PropertyChanged += (_, __) => 
                {
                    try 
                    { 
                        Dispatcher.BeginInvoke(new Action(UpdatePopupIfVisible)); 
                    }
                    catch (Exception ex) 
                    { 
                        Log("PropertyChanged enqueue error: " + ex.Message); 
                    }
                };

                Log("MainWindow ctor");

                try 
                {
                    // The tray menu is not built with WPF
                    Log("TrayMenu built (runtime)");
                }
                catch (Exception ex) { Log("BuildTrayMenu error: " + ex.Message); }

                // Must follow InitializeTrayIcon; if that left _trayIcon null, this call only logs
                // and returns.
                TrySetTrayIconSource();
                // Subscribing before InitializeAsync starts means state events raised during
                // startup already reach ApplyLoginState and ApplyVpnState.
                SubscribeToTraySyncEvents();

                // Fire-and-forget: the constructor returns at once and startup continues on the
                // thread pool, catching its own errors step by step.
                _ = Task.Run(() => InitializeAsync());
            }
            catch (Exception ex)
            {
                Log("MainWindow ctor failed: " + ex);
                throw new InvalidOperationException("Failed to initialize MainWindow", ex);
            }
        }

        /// <summary>
        /// On failure _trayIcon stays null, and every later icon use checks for that instead of
        /// throwing.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                Log("TrayIcon init begin");
                
                // NoLeftClickDelay makes the left-click event fire at once instead of waiting to
                // rule out a double click.
                _trayIcon = new TaskbarIcon
                {
                    Visibility = Visibility.Visible,
                    NoLeftClickDelay = true
                };

                _trayIcon.TrayLeftMouseDown += (s, e) =>
                {
                    Log("TrayIcon: Left click detected");
                    ShowPopupWindow();
                };

                Log("TrayIcon init completed");
            }
            catch (Exception ex)
            {
                _trayIcon = null;
                Log("TrayIcon init failed: " + ex);
            }
        }

        /// <summary>
        /// Popup callbacks that call services are run with Task.Run so network waits never block
        /// the UI thread; VPN toggle and quit are called directly because they touch the popup or
        /// shut the application down.
        /// </summary>
        private void ShowPopupWindow()
        {
            Log("ShowPopupWindow called");
            
            try
            {
                if (_popupWindow == null)
                {
                    Log("Creating new TrayPopupWindow");
                    _popupWindow = new TrayPopupWindow(_vm);
                    _popupWindow.SetCallbacks(
                        onToggleVpn: () => ToggleVpn(),
                        onLogin: () => _ = Task.Run(() => ExecuteLoginCommandAsync("PopupClick")),
                        onLogout: () => _ = Task.Run(() => OnLogoutClickAsync()),
                        onQuit: () => OnQuitClick(null, null),
                        onNotify: (title, message) => TryNotify(title, message),
                        onSwitchProfile: profileId => _ = Task.Run(() => OnSwitchProfileAsync(profileId)),
                        onAddAccount: () => _ = Task.Run(() => OnAddAccountAsync()),
                        onRefreshProfiles: () => _ = Task.Run(() => RefreshProfilesAsync())
                    );
                }

                Log("Calling UpdateUI and ShowAtTrayIcon");
                // UpdateUI runs before showing, because UpdatePopupIfVisible skips hidden popups
                // and the data may be stale.
                _popupWindow.UpdateUI();
                _popupWindow.ShowAtTrayIcon();

                // A logged-in user with no cached profiles gets a background fetch, so the list
                // fills in after the popup opens.
                if (_vm.IsLoggedIn)
                {
                    if (_vm.Profiles == null || _vm.Profiles.Count == 0)
                    {
                        _ = Task.Run(() => RefreshProfilesAsync());
                    }
                }
                Log("ShowPopupWindow completed");
            }
            catch (Exception ex)
            {
                Log("ShowPopupWindow error: " + ex);
            }
        }

        /// <summary>
        /// ForceCreate registers the icon with the shell and must come after Icon is assigned; a
        /// missing icon or resource leaves the tray without an icon but logs why.
        /// </summary>
        private void TrySetTrayIconSource()
        {
            try
            {
                if (_trayIcon == null)
                {
                    Log("TrayIcon icon setup skipped: tray icon is null");
                    return;
                }

                // Load icon from embedded resource
                var iconStream = LoadEmbeddedIcon();
                if (iconStream == null)
                {
                    Log("TrayIcon icon setup skipped: embedded icon not found");
                    return;
                }

                _trayIcon.Icon = iconStream;
                _trayIcon.ForceCreate(enablesEfficiencyMode: true);
                Log("TrayIcon icon setup completed from embedded resource, ForceCreate called");
            }
            catch (Exception ex)
            {
                Log("TrayIcon icon setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a missing resource or a load error; when the name
        /// is not found it logs every embedded resource name so the expected name can be compared.
        /// </summary>
        private System.Drawing.Icon? LoadEmbeddedIcon()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "Ixviro.Desktop.app_icon.ico";
                
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    Log($"Embedded icon resource not found: {resourceName}");
                    var resources = assembly.GetManifestResourceNames();
                    Log($"Available resources: {string.Join(", ", resources)}");
                    return null;
                }
                
                return new System.Drawing.Icon(stream);
            }
            catch (Exception ex)
            {
                Log($"LoadEmbeddedIcon failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Example: with no icon, the first call logs "Tray icon unavailable during TryNotify" and
        /// returns false; later calls return false silently until the icon exists, which also
        /// re-arms the log.
        /// </summary>
        private bool EnsureTrayIconAvailable(string context)
        {
            if (_trayIcon != null)
            {
                _trayIconUnavailableLogged = false;
                return true;
            }

            if (!_trayIconUnavailableLogged)
            {
                Log("Tray icon unavailable during " + context);
                _trayIconUnavailableLogged = true;
            }

            return false;
        }

        private void SubscribeToTraySyncEvents()
        {
            _trayStateService.LoginStateChanged += OnLoginStateChanged;
            _trayStateService.VpnStateChanged += OnVpnStateChanged;
        }

        /// <summary>
        /// Order matters: daemon, then runner, then the sidecar link, then authentication, so
        /// /login is not called before the sidecar tunnel is up. Each step catches its own errors,
        /// and the final state snapshot is applied whatever failed.
        /// </summary>
        private async Task InitializeAsync()
        {
            Log("InitializeAsync begin");
            var daemonResult = DaemonStartupResult.Success();
            _isDaemonReady = false;
            try
            {
                daemonResult = await _processService.EnsureDaemonAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("EnsureDaemonAsync error: " + ex.Message);
                daemonResult = DaemonStartupResult.Failure(ex.Message);
            }
            finally
            {
                // In finally so readiness is recorded even when EnsureDaemonAsync throws; the
                // popup is refreshed only when readiness actually changes.
                var isReady = daemonResult.IsSuccess;
                if (_isDaemonReady != isReady)
                {
                    _isDaemonReady = isReady;
                    RunOnDispatcher(UpdatePopupIfVisible);
                }
            }
            // A runner failure is only logged; startup carries on regardless.
            try
            {
                await _processService.EnsureRunnerAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("EnsureRunnerAsync error: " + ex.Message);
            }

            try
            {
                // 起動時にトークンが残っているかどうか確認し、残っている場合は通知を抑制してログイン中... 表示をさせる
                var startupTokenExists = false;
                // Any error while loading the token counts as no token, so startup behaves as a
                // fresh login.
                try
                {
                    var token = await _tokenStore.LoadAsync().ConfigureAwait(false);
                    startupTokenExists = !string.IsNullOrWhiteSpace(token);
                }
                catch { }

                // With a stored token an automatic re-login is expected, so its notification is
                // suppressed once and empty states from the sidecar are treated as transient.
                _suppressNextLoginNotifyOnce = startupTokenExists;

                _startupTokenFound = startupTokenExists;
                _awaitingStartupStatus = startupTokenExists;
                // AuthService のログインを開始する前に、UI に「ログイン中…」状態を反映させる
                _isStartupAuthenticating = true;
                // Pushes the logging-in state to the popup before the slow steps below begin.
                RunOnDispatcher(UpdatePopupIfVisible);
                // 1. Sidecar の通信レイヤーを起動する
                await _trayStateService.StartAsync().ConfigureAwait(false);
                // 2. IpcClient が Sidecar の通信レイヤーと接続が成功するまで待機する (最大 10 秒)
                // これにより、Sidecar トンネルの起動が完了する前に誤って /login が叩かれて同梱コアのログインページを開いてしまう不具合を防ぐ
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    // Polls every 500 ms until BackendState is Running or NeedsLogin, at most 10
                    // seconds; on timeout Task.Delay throws, the empty catch absorbs it, and
                    // startup continues anyway.
                    while (!cts.IsCancellationRequested)
                    {
                        var state = _trayStateService.CurrentLoginState;
                        if (string.Equals(state.BackendState, "Running", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(state.BackendState, "NeedsLogin", StringComparison.OrdinalIgnoreCase))
                        {
                            break; // 接続完了かつ初期ステータス取得済み
                        }
                        await Task.Delay(500, cts.Token).ConfigureAwait(false);
                    }
                }
                catch { }

                // 3. 接続が確立した状態で、AuthService のログインプロセスを開始する
                await _authService.InitializeAsync().ConfigureAwait(false);
                // Explicit status requests make sure the current login and VPN state are fetched
                // even if no change event fires.
                await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                await _trayStateService.RequestVpnStatusAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Tray sync start error: " + ex.Message);
            }

            // Applies the final snapshot even when the steps above threw, so the view model
            // reflects whatever the service last knew.
            ApplyLoginState(_trayStateService.CurrentLoginState);
            ApplyVpnState(_trayStateService.CurrentVpnState);
            // Start/login flow has finished at this point.
            _isStartupAuthenticating = false;
            // Once these flags clear, later empty login states are applied normally instead of
            // being held as transient.
            _awaitingStartupStatus = false;
            RunOnDispatcher(UpdatePopupIfVisible);

            // A daemon failure is only logged here; a fallback message is used when the result
            // carries none.
            if (!daemonResult.IsSuccess)
            {
                var errorMessage = daemonResult.ErrorMessage ?? "デーモンの起動に失敗しました。";
                Log("Daemon startup incomplete: " + errorMessage);
            }

            Log("InitializeAsync completed");
        }
        /// <summary>
        /// Raised by the tray-state service, possibly off the UI thread; ApplyLoginState marshals
        /// to the dispatcher.
        /// </summary>
        private void OnLoginStateChanged(object? sender, LoginState state)
        {
            ApplyLoginState(state);
        }

        /// <summary>
        /// Raised by the tray-state service; ApplyVpnState does the marshalling.
        /// </summary>
        private void OnVpnStateChanged(object? sender, VpnState state)
        {
            ApplyVpnState(state);
        }

        /// <summary>
        /// The transient check only decides whether the startup flags are cleared; the view model
        /// is updated from every state. Example: a stored token, still awaiting status, and
        /// LoginState.Empty arrives, so the flags stay set and the popup keeps showing logging-in.
        /// </summary>
        private void ApplyLoginState(LoginState state)
        {
            RunOnDispatcher(() =>
            {
                // サイドカーから来る状態がスタートアップの一時ステート（BackendState: NeedsLogin, UserName: null 等）である場合には何かを更新しない。
                var isStartupTransientState = _awaitingStartupStatus && 
                                              _startupTokenFound && 
                                              Equals(state, LoginState.Empty);

                if (!isStartupTransientState)
                {
                    // Any non-empty state proves the daemon is answering, even if
                    // EnsureDaemonAsync reported failure.
                    if (!_isDaemonReady && !Equals(state, LoginState.Empty))
                    {
                        _isDaemonReady = true;
                    }

                    _isStartupAuthenticating = false;
                    _awaitingStartupStatus = false;
                }

                // Captured before _wasLoggedIn is overwritten below, to detect the transition.
                var wasLoggedIn = _wasLoggedIn;

                _vm.IsLoggedIn = state.IsLoggedIn;
                _vm.UserName = state.UserName;
                _vm.Email = state.Email;
                _vm.Domain = state.Domain;
                _vm.HostName = state.HostName;
                // Addresses are joined with ", ", so two addresses become one string "a, b" and an
                // empty list becomes "".
                _vm.IxviroIPs = string.Join(", ", state.IxviroIps);
                _vm.BackendState = state.BackendState;
                _vm.InteractiveLoginUrl = state.InteractiveLoginUrl;
                _vm.NodeId = state.NodeId;
                _vm.HasIPs = state.HasIps;
                _wasLoggedIn = state.IsLoggedIn;

                // A logged-out state drops any optimistic VPN display.
                if (!state.IsLoggedIn)
                {
                    // ログアウト済みの場合はオーバーライドをクリアする
                    _uiVpnConnectedOverride = null;
                }

                // 起動時の一時的な状態でデーモンが未準備の場合は待機状態を解除する
                if (isStartupTransientState && !_isDaemonReady)
                {
                    // With the daemon not ready, the wait ends after this one transient state, so
                    // the next empty state is accepted.
                    _awaitingStartupStatus = false;
                }

                // トレイ表示は常に更新
                UpdatePopupIfVisible();
                // Opens the login URL only when logged in and it differs from the last one opened.
                TryOpenInteractiveLoginUrlIfNeeded();
                // Profiles are refreshed in the background on every login-state update.
                _ = Task.Run(() => RefreshProfilesAsync());

                // False-to-true transition: ignored during logout, otherwise it hides the popup
                // and notifies unless the startup suppression is still pending.
                if (state.IsLoggedIn && !wasLoggedIn)
                {
                    // Returns from the dispatched action, skipping the popup hide and the
                    // notification.
                    if (_isLoggingOut) return;

                    // ログイン完了（未ログイン → ログイン済み）時の遷移
                    if (_popupWindow != null && _popupWindow.IsVisible)
                    {
                        _popupWindow.Hide();
                    }
                    
                    if (_suppressNextLoginNotifyOnce)
                    {
                        _suppressNextLoginNotifyOnce = false;
                        return;
                    }

                    if (state.IsLoggedIn)
                    {
                        TryNotify("Ixviro", "ログインが完了しました");
                    }
                }
                else if (!state.IsLoggedIn && wasLoggedIn)
                {
                    // True-to-false transitions notify only for a user-started logout; other
                    // logouts are silent.
                    if (_isLoggingOut)
                    {
                        TryNotify("Ixviro", "ログアウトしました");
                    }
                }
            });
        }

        /// <summary>
        /// Any status other than Disconnected or Connected is shown as Warning.
        /// </summary>
        private void ApplyVpnState(VpnState state)
        {
            RunOnDispatcher(() =>
            {
                // A real VPN state always replaces the optimistic value set by ToggleVpn.
                _uiVpnConnectedOverride = null;

                _vm.VpnStatus = state.ConnectionStatus switch
                {
                    VpnConnectionStatus.Disconnected => VpnIndicator.Disconnected,
                    VpnConnectionStatus.Connected => VpnIndicator.Connected,
                    _ => VpnIndicator.Warning,
                };

                UpdatePopupIfVisible();
            });
        }

        /// <summary>
        /// On the UI thread the action runs synchronously; otherwise it is queued and the caller
        /// returns before it runs, so code after a call must not rely on its effects.
        /// </summary>
        private void RunOnDispatcher(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Hidden popups are skipped; ShowPopupWindow calls UpdateUI itself before showing.
        /// </summary>
        private void UpdatePopupIfVisible()
        {
            if (_popupWindow != null && _popupWindow.IsVisible)
            {
                _popupWindow.UpdateUI();
            }
        }

        /// <summary>
        /// The source only tags the log line; failures are logged, not shown to the user.
        /// </summary>
        private async Task ExecuteLoginCommandAsync(string source)
        {
            Log($"Menu: Login command triggered via {source}");
            try
            {
                await _authService.LoginAsync().ConfigureAwait(false);
                Log("Menu: Login command completed");
            }
            catch (Exception ex)
            {
                Log($"Menu: Login command failed: {ex.Message}");
            }
        }

        /// <summary>
        /// _isLoggingOut is set before the logout call so the resulting logged-out state event
        /// shows the logout notification, and the finally block clears it even on failure.
        /// </summary>
        private async Task OnLogoutClickAsync()
        {
            Log("Menu: Logout command triggered");
            _isLoggingOut = true;
            try
            {
                await _authService.LogoutAsync().ConfigureAwait(false);
                Log("Menu: Logout command completed");
                // Clears the view model locally rather than waiting for a state event, so the
                // popup shows logged out at once.
                RunOnDispatcher(() =>
                {
                    _isStartupAuthenticating = false;
                    _vm.IsLoggedIn = false;
                    _vm.UserName = null;
                    _vm.Email = null;
                    _vm.Domain = null;
                    _vm.HostName = null;
                    _vm.IxviroIPs = null;
                    _vm.BackendState = null;
                    _vm.InteractiveLoginUrl = null;
                    _vm.NodeId = 0;
                    _vm.VpnStatus = VpnIndicator.Disconnected;
                    _wasLoggedIn = false;
                    _vm.ClearCurrentProfile();
                    UpdatePopupIfVisible();
                });
                // Refetches profiles so the list reflects the logged-out state.
                await RefreshProfilesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Menu: Logout command failed: {ex.Message}");
                TryNotify("Ixviro", "ログアウトに失敗しました");
            }
            finally
            {
                _isLoggingOut = false;
            }
        }

        /// <summary>
        /// Sends the state before toggling and lets the service pick the direction. The override
        /// shows the target state at once; the real state arrives through VpnStateChanged and
        /// replaces it.
        /// </summary>
        private async void ToggleVpn()
        {
            bool isConnected = _vm.IsVpnConnected;
            Log($"Menu: Toggle VPN command invoked - target={(isConnected ? "Disconnecting..." : "Connecting...")}");
            
            // UIがすぐに反応するように楽観的に反映する
            _uiVpnConnectedOverride = !isConnected;
            UpdatePopupIfVisible();

            try
            {
                await _trayStateService.SendVpnToggleAsync(isConnected).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"ToggleVpn failed: {ex.Message}");
                // On failure the optimistic value is dropped and the popup shows the last real
                // state again.
                _uiVpnConnectedOverride = null;
                RunOnDispatcher(() =>
                {
                    UpdatePopupIfVisible();
                    TryNotify("Ixviro Error", "VPN操作に失敗しました");
                });
            }
        }

        /// <summary>
        /// Example: the same URL in two consecutive status updates opens once. Logging out clears
        /// the memory, so the same URL can open again later.
        /// </summary>
        private void TryOpenInteractiveLoginUrlIfNeeded()
        {
            try
            {
                // ログアウト済みの場合はログイン URL を開かない
                if (!_vm.IsLoggedIn)
                {
                    _lastOpenedInteractiveLoginUrl = null;
                    return;
                }

                var url = _vm.InteractiveLoginUrl;
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                if (string.Equals(url, _lastOpenedInteractiveLoginUrl, StringComparison.Ordinal))
                {
                    return;
                }

                Log($"InteractiveLogin: opening URL {url}");
                OpenUrl(url);
                _lastOpenedInteractiveLoginUrl = url;
            }
            catch (Exception ex)
            {
                Log($"InteractiveLogin: failed to open URL - {ex.Message}");
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL with the default browser instead of treating
        /// it as an executable; errors are only logged.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Log($"OpenUrl: {url}");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log($"OpenUrl error: {ex.Message}");
            }
        }

        private void OnQuitClick(object? sender, RoutedEventArgs e)
        {
            // Only the first caller gets 0 back; later clicks return here, so quitting runs once.
            if (Interlocked.Exchange(ref _isQuitting, 1) == 1)
            {
                Log("OnQuitClick ignored: already quitting");
                return;
            }

            Log("OnQuitClick begin");
            // The quit message is not awaited, so shutdown proceeds whether or not it completes.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _trayStateService.SendQuitAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("Quit: send quit error: " + ex.Message);
                }
            });

            try
            {
                // Disposing the icon removes it from the tray before the process exits; errors are
                // ignored so shutdown still happens.
                _trayIcon?.Dispose();
            }
            catch { }
            _trayIcon = null;
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Needs the tray icon; the balloon is shown through the dispatcher so it is safe from
        /// background threads, and every error is swallowed or logged.
        /// </summary>
        private void TryNotify(string title, string message)
        {
            try
            {
                if (!EnsureTrayIconAvailable("TryNotify"))
                {
                    return;
                }

                if (_trayIcon == null) return;
                
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _trayIcon.ShowNotification(
                            title: title,
                            message: message,
                            icon: NotificationIcon.None,
                            sound: true,
                            respectQuietTime: true,
                            realtime: false);
                    }
                    catch (Exception ex)
                    {
                        Log($"ShowNotification failed: {ex.Message}");
                    }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the current profile id the service reported, or null when the request failed.
        /// </summary>
        private async Task<string?> RefreshProfilesAsync()
        {
            try
            {
                // The return value below is the service's current id even when the profile list is
                // null, and it may come back before the queued view-model update runs.
                var response = await _profileService.GetProfilesAsync().ConfigureAwait(false);
                if (response?.Profiles != null)
                {
                    RunOnDispatcher(() =>
                    {
                        _vm.UpdateProfiles(response.Profiles, response.CurrentProfileId);

                        // The current profile's email replaces the login-state email, but only
                        // when non-blank.
                        var currentProfile = response.Profiles.Find(p => p.IsCurrent);
                        if (currentProfile != null &&
                            !string.IsNullOrWhiteSpace(currentProfile.UserEmail))
                        {
                            _vm.Email = currentProfile.UserEmail;
                        }

                        UpdatePopupIfVisible();
                    });
                }
                return response?.CurrentProfileId;
            }
            catch (Exception ex)
            {
                Log($"RefreshProfiles error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Up to 10 attempts 300 ms apart, about 3 seconds of delay, then gives up silently.
        /// Example: the service reports the old id twice and the new one on the third call, so it
        /// returns after two delays.
        /// </summary>
        private async Task RefreshProfilesUntilCurrentAsync(string expectedCurrentId)
        {
            var delay = TimeSpan.FromMilliseconds(300);
            for (var attempt = 0; attempt < 10; attempt++)
            {
                // The view model already holds the locally applied id, so the service's answer is
                // checked instead.
                var currentId = await RefreshProfilesAsync().ConfigureAwait(false);
                if (string.Equals(currentId, expectedCurrentId, StringComparison.Ordinal))
                {
                    return;
                }
                await Task.Delay(delay).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Marks the chosen profile current at once, before the service confirms. New ProfileInfo
        /// objects are built with IsCurrent recomputed by ordinal id match; an empty or missing
        /// list is left unchanged.
        /// </summary>
        private void ApplyLocalCurrentProfile(string profileId)
        {
            RunOnDispatcher(() =>
            {
                if (_vm.Profiles == null || _vm.Profiles.Count == 0)
                {
                    return;
                }

                var updatedProfiles = new List<ProfileInfo>(_vm.Profiles.Count);
                foreach (var profile in _vm.Profiles)
                {
                    updatedProfiles.Add(new ProfileInfo
                    {
                        Id = profile.Id,
                        Name = profile.Name,
                        NodeId = profile.NodeId,
                        UserEmail = profile.UserEmail,
                        IsCurrent = string.Equals(profile.Id, profileId, StringComparison.Ordinal)
                    });
                }

                _vm.UpdateProfiles(updatedProfiles, profileId);
                UpdatePopupIfVisible();
            });
        }

        private async Task OnSwitchProfileAsync(string profileId)
        {
            Log($"Menu: Switch to profile {profileId}");
            // The optimistic selection comes first so the popup reacts at once.
            ApplyLocalCurrentProfile(profileId);
            
            if (await _profileService.SwitchProfileAsync(profileId).ConfigureAwait(false))
            {
                Log("Menu: Profile switch successful");
                // Waits for the service to report the new profile, so the view model is not
                // overwritten by a stale current id.
                await RefreshProfilesUntilCurrentAsync(profileId).ConfigureAwait(false);
                try
                {
                    await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log($"Menu: Status request after profile switch failed: {ex.Message}");
                }
                
                // ログインしていない場合はログインフローを開始
                // disco キー未登録時はサーバーが 401 で認証 URL を返すため、ログインが必要
                if (!_trayStateService.CurrentLoginState.IsLoggedIn)
                {
                    try
                    {
                        // Checks the service's login state after the status request, not the view
                        // model, which may not be updated yet.
                        await _authService.LoginAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log($"Menu: Login flow after profile switch failed: {ex.Message}");
                    }
                }
            }
            else
            {
                Log("Menu: Profile switch failed");
                // On failure, refetching replaces the optimistic selection with the service's real
                // one.
                await RefreshProfilesAsync().ConfigureAwait(false);
                RunOnDispatcher(() =>
                {
                    TryNotify("Ixviro", "アカウントの切り替えに失敗しました");
                });
            }
        }

        /// <summary>
        /// Switches to an empty profile, then polls status every 500 ms for up to 600 seconds: it
        /// opens the login URL in the browser once when it appears and stops when logged in.
        /// </summary>
        private async Task OnAddAccountAsync()
        {
            Log("Menu: Add Account clicked");

            // 新しいシェルプロファイルを作成して切り替える
            if (!await _profileService.SwitchToEmptyProfileAsync().ConfigureAwait(false))
            {
                Log("Menu: Switch to empty profile failed");
                RunOnDispatcher(() =>
                {
                    TryNotify("Ixviro", "新しいアカウントの追加に失敗しました");
                });
                return;
            }

            // ログイン URL が daemon から届くまでポーリングする
            Log("Menu: Switched to empty profile, waiting for login URL from daemon");
            // A newer add-account request cancels the previous poll, so only one runs at a time.
            _addAccountCts?.Cancel();
            _addAccountCts = new CancellationTokenSource(TimeSpan.FromSeconds(600));
            var ct = _addAccountCts.Token;
            var browserOpened = false;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Delaying first gives the daemon time after the switch; cancellation or
                    // timeout throws here and is caught below.
                    await Task.Delay(500, ct).ConfigureAwait(false);

                    // daemon にステータスをリクエストし、最新の LoginState を確認する
                    try
                    {
                        await _trayStateService.RequestStatusAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log($"Menu: Add account status poll error: {ex.Message}");
                        // A failed status request skips to the next poll.
                        continue;
                    }

                    var state = _trayStateService.CurrentLoginState;

                    // ログイン済みになったら終了
                    if (state.IsLoggedIn)
                    {
                        // Returning here also skips the timeout log below.
                        Log("Menu: Add account login detected");
                        return;
                    }

                    // InteractiveLoginUrl ができたのを確認してからブラウザを開く
                    if (!browserOpened && !string.IsNullOrWhiteSpace(state.InteractiveLoginUrl))
                    {
                        // Opened only once per poll, even if later states carry another URL.
                        Log("Menu: Opening login URL for new account");
                        try
                        {
                            var url = state.InteractiveLoginUrl;
                            var uri = new Uri(url);
                            // Example: "/a?b=1" gets "&platform=desktop" and "/a" gets
                            // "?platform=desktop"; a URL already containing "platform=" is left as
                            // is, and a relative URL makes new Uri throw into the catch.
                            var sep = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
                            if (!url.Contains("platform="))
                            {
                                url = url + sep + "platform=desktop";
                            }
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = url,
                                UseShellExecute = true
                            });
                            browserOpened = true;
                        }
                        catch (Exception ex)
                        {
                            Log($"Menu: Failed to open browser: {ex.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            // Reached on timeout or cancellation; it logs only if no browser was opened.
            if (!browserOpened)
            {
                Log("Menu: Add account login timed out");
            }
        }
    }
}

namespace Ixviro.Desktop
{
    /// <summary>
    /// Routes startup messages to ClientLogger under the "Startup" category; the second overload
    /// also passes the exception.
    /// </summary>
    internal static class StartupLogger
    {
        public static void Log(string message) => ClientLogger.Log("Startup", message);

        public static void Log(string message, Exception exception) => ClientLogger.Log("Startup", message, exception);
    }
}
