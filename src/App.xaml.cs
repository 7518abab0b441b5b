/*
 * Bootstraps the WPF tray application. It first attaches global exception logging and registers
 * the ixviro URL scheme under the current user's registry hive. It then asks TokenRelay, given any
 * command-line token, whether this process may become the single instance. Only that instance
 * builds the AppHost service container, registers a relay handler that authenticates later tokens
 * through IAuthService, creates the tray MainWindow and starts a TokenFileWatcher. Failures
 * creating the host or the window show an error dialog and exit with code 1, while failures in the
 * relay or watcher stages are only logged.
 */
using System.Data;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Ixviro.Desktop.DI;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Logging;
using System;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Ixviro.Desktop;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup creates the host and again after OnExit; Services depends on it being
    /// set.
    /// </summary>
    private AppHost? _host;
    /// <summary>
    /// Lets registration and unregistration each run at most once per attach, so handlers are never
    /// doubled or detached when they were never attached.
    /// </summary>
    private bool _exceptionHandlersRegistered;
    private Ixviro.Desktop.Services.Auth.TokenFileWatcher? _tokenWatcher;

    /// <summary>
    /// Used by the relay handler and the watcher setup; reading it before AppHost is created or
    /// after exit throws InvalidOperationException.
    /// </summary>
    public IServiceProvider Services
    {
        get
        {
            if (_host is null) throw new InvalidOperationException("AppHost is not initialized");
            return _host.Services;
        }
    }

    /// <summary>
    /// Being async void, this returns control to WPF at the watcher's await; every stage that can
    /// fail is wrapped so exceptions are logged rather than escaping the void method.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupLogger.Log("App: OnStartup start");

        // Registered before anything else so failures in every later stage, including URL scheme
        // registration, reach the log.
        RegisterExceptionHandlers();
        TryEnsureUrlProtocolRegistered();

        // コマンドライン経由の ixviro:// を処理するため、まず TokenRelay の単一インスタンス判定を行う
        var token = TokenRelay.ExtractToken(Environment.GetCommandLineArgs());
        // A whitespace-only or empty token counts as absent, so tokenPresent is false for an empty
        // argument.
        var tokenPresent = !string.IsNullOrWhiteSpace(token);
        StartupLogger.Log($"App: token extracted={tokenPresent}");

        var singleton = TokenRelay.TryCreateSingleton(token);
        StartupLogger.Log($"App: singleton created={singleton}, tokenPresent={tokenPresent}");
        // A second instance exits with code 0 before any services are built; its token was already
        // handed to TryCreateSingleton above.
        if (!singleton)
        {
            StartupLogger.Log("App: another instance detected, exiting");
            Shutdown(0);
            return;
        }

        try
        {
            StartupLogger.Log("App: creating AppHost");
            _host = new AppHost();
            StartupLogger.Log("App: AppHost created");
        }
        catch (Exception ex)
        {
            StartupLogger.Log("App: failed to create AppHost", ex);
            HandleStartupFailure("initializing services", ex);
            return;
        }

        // 既に走っているインスタンスへのトークン転送（バックグラウンド受信）
        try
        {
            StartupLogger.Log("App: registering TokenRelay handler");
            // Registered only after _host exists, so Services will not throw inside the callback;
            // each relayed token resolves IAuthService afresh, and authentication errors are
            // logged instead of propagating out of the handler.
            TokenRelay.RegisterHandler(async relayToken =>
            {
                try
                {
                    var auth = Services.GetRequiredService<Ixviro.Desktop.Services.Interfaces.IAuthService>();
                    ClientLogger.Log("Auth", "TokenRelay: token received; invoking AuthenticateAsync");
                    await auth.AuthenticateAsync(relayToken).ConfigureAwait(false);
                    ClientLogger.Log("Auth", "TokenRelay: AuthenticateAsync completed");
                }
                catch (Exception ex)
                {
                    ClientLogger.Log("Auth", "TokenRelay: AuthenticateAsync failed", ex);
                }
            });
            StartupLogger.Log("App: TokenRelay handler registered");
        }
        catch (Exception ex)
        {
            // A registration failure leaves the app running without a relay handler.
            StartupLogger.Log("App: failed to register TokenRelay handler", ex);
        }

        // create the tray window
        try
        {
            StartupLogger.Log("App: creating MainWindow");
            // The window instance is not kept in a field; it is given the service provider to
            // resolve its own dependencies.
            var _ = new MainWindow(Services);
            StartupLogger.Log("App: MainWindow created");
        }
        catch (Exception ex)
        {
            StartupLogger.Log("App: failed to create MainWindow", ex);
            HandleStartupFailure("initializing tray window", ex);
            return;
        }

        try
        {
            StartupLogger.Log("App: TokenWatcher init");
            var authSvc = Services.GetRequiredService<Ixviro.Desktop.Services.Interfaces.IAuthService>();
            var trayState = Services.GetRequiredService<Ixviro.Desktop.Services.Interfaces.ITrayStateService>();
            _tokenWatcher = new Ixviro.Desktop.Services.Auth.TokenFileWatcher(authSvc, trayState);
            // With ConfigureAwait(false), the code after this await, including the final startup
            // log, may run on a thread-pool thread rather than the UI thread.
            await _tokenWatcher.StartAsync().ConfigureAwait(false);
            ClientLogger.Log("TokenWatcher", "started");
        }
        catch (Exception ex)
        {
            ClientLogger.Log("TokenWatcher", "failed to start", ex);
        }
        StartupLogger.Log("App: OnStartup completed");
    }

    /// <summary>
    /// Each release is wrapped separately so one throwing Dispose does not skip the rest; nulling
    /// _host afterwards makes Services throw if anything touches it later.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        StartupLogger.Log("App: OnExit");
        // ensure TokenRelay resources are released
        try { TokenRelay.Dispose(); } catch { }

        // dispose token watcher first
        try { _tokenWatcher?.Dispose(); } catch { }

        // dispose DI/services to stop timers, HTTP clients, etc.
        try { _host?.Dispose(); } catch { }
        _host = null;
        UnregisterExceptionHandlers();
        base.OnExit(e);
    }

    /// <summary>
    /// For example, stage "initializing services" with an InvalidOperationException yields the type
    /// name and message on a Stage line, plus the log path when one is found; the finally block
    /// releases everything and exits with code 1 even if the dialog itself fails.
    /// </summary>
    private void HandleStartupFailure(string stage, Exception ex)
    {
        try
        {
            var detail = $"Ixviro Desktop failed to initialize and will exit.\n\n" +
                         $"Stage: {stage}\n{ex.GetType().Name}: {ex.Message}";

            var logPath = TryGetLogFilePath();
            if (!string.IsNullOrEmpty(logPath))
                detail += $"\n\n詳しくは次のログを確認してください:\n{logPath}";

            ShowStartupErrorDialog(detail);
        }
        catch (Exception dialogEx)
        {
            StartupLogger.Log("App: failed to display startup error dialog", dialogEx);
        }
        finally
        {
            try { TokenRelay.Dispose(); } catch { }
            try { _tokenWatcher?.Dispose(); } catch { }
            try { _host?.Dispose(); } catch { }
            try { UnregisterExceptionHandlers(); } catch { }
            Shutdown(1);
        }
    }

    /// <summary>
    /// Any failure to show the box is swallowed so the caller's cleanup still runs.
    /// </summary>
    private static void ShowStartupErrorDialog(string message)
    {
        try
        {
            MessageBox.Show(message, "Ixviro Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
            // Dispatcher が利用できない場合などは握りつぶす
        }
    }

    /// <summary>
    /// Returns null only when both the LocalAppData path and the base-directory combination fail.
    /// </summary>
    private static string? TryGetLogFilePath()
    {
        try
        {
            // The log path is rebuilt here, preferring LocalAppData\Ixviro\client.log and falling
            // back to the base directory.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
                return Path.Combine(localAppData, "Ixviro", "client.log");
        }
        catch
        {
            // ignore and fallback below
        }

        try
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.log");
        }
        catch
        {
            return null;
        }
    }

    private void RegisterExceptionHandlers()
    {
        if (_exceptionHandlersRegistered) return;
        try
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnhandledException;
            _exceptionHandlersRegistered = true;
            StartupLogger.Log("App: exception handlers registered");
        }
        catch (Exception ex)
        {
            StartupLogger.Log("App: failed to register exception handlers", ex);
        }
    }

    private void UnregisterExceptionHandlers()
    {
        if (!_exceptionHandlersRegistered) return;
        try
        {
            DispatcherUnhandledException -= OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnTaskSchedulerUnhandledException;
            _exceptionHandlersRegistered = false;
        }
        catch { }
    }

    /// <summary>
    /// Setting Handled keeps the process alive after a UI-thread exception, so the app continues in
    /// whatever state the failed operation left.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        StartupLogger.Log("App: UI unhandled exception", e.Exception);
        // アラートを出してプロセスを終了させず握りつぶす（要件に応じて変更可能）
        e.Handled = true;
    }

    /// <summary>
    /// Only logs; handling this event does not stop the runtime from terminating the process.
    /// Non-Exception objects are logged through ToString.
    /// </summary>
    private void OnDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            StartupLogger.Log("App: AppDomain unhandled exception", ex);
        else
            StartupLogger.Log("App: AppDomain unhandled non-exception object=" + e.ExceptionObject?.ToString());
    }

    /// <summary>
    /// Only logs; SetObserved is not called.
    /// </summary>
    private void OnTaskSchedulerUnhandledException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        StartupLogger.Log("App: TaskScheduler unobserved exception", e.Exception);
    }

    /// <summary>
    /// Writes to the registry only when the stored default name, URL Protocol value or command
    /// differ from the expected ones, so repeated launches leave an already matching key untouched.
    /// </summary>
    private void TryEnsureUrlProtocolRegistered()
    {
        try
        {
            // HKCU 配下で ixviro プロトコルを現在のユーザーに登録（管理者権限不要）
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\ixviro");
            if (key is null) return;

            // The command always targets SolnoNor.exe in the base directory, not the running
            // executable's own name.
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolnoNor.exe");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // With a base directory of C:\Apps\, this is "C:\Apps\SolnoNor.exe" "%1", quoted so
            // paths with spaces and the URL arrive as one argument each.
            var expectedCmd = $"\"{exePath}\" \"%1\"";

            var needUpdate = true;
            var existingDefault = key.GetValue("") as string;
            var existingUrlProto = key.GetValue("URL Protocol") as string;
            var existingCmd = cmd?.GetValue("") as string;

            // The name must match exactly, while the command is compared ignoring case; moving the
            // app to another folder changes exePath, so the command no longer matches and all
            // values are rewritten.
            if (!string.IsNullOrEmpty(existingDefault) && string.Equals(existingDefault, "Ixviro URL", StringComparison.Ordinal)
                && existingUrlProto is not null  // empty string is fine but null means not set
                && string.Equals(existingCmd, expectedCmd, StringComparison.OrdinalIgnoreCase))
            {
                needUpdate = false;
            }

            if (needUpdate)
            {
                key.SetValue("", "Ixviro URL", Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("URL Protocol", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                // If the command subkey could not be created, the name and URL Protocol values are
                // still written and the success line is still logged.
                if (cmd is not null)
                {
                    cmd.SetValue("", expectedCmd, Microsoft.Win32.RegistryValueKind.String);
                }
                StartupLogger.Log($"App: registered URL scheme 'ixviro://' -> {expectedCmd}");
            }
        }
        catch (Exception ex)
        {
            StartupLogger.Log("App: failed to ensure URL protocol registration", ex);
        }
    }
}
