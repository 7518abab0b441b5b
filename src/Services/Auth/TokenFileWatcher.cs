/*
 * Watches the Ixviro folder under local application data for a token.dat file and hands its
 * contents to the auth service. Created and Changed events restart a 200 ms one-shot timer, so a
 * burst of events during one write leads to a single read. The timer callback reads, sanitizes and
 * authenticates the token, deletes the file, then refreshes tray status. StartAsync must run
 * before any events are raised, and Dispose stops both the watcher and any pending timer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Logging;

namespace Ixviro.Desktop.Services.Auth
{
    internal sealed class TokenFileWatcher : IDisposable
    {
        private readonly IAuthService _authService;
        private readonly ITrayStateService _trayService;
        private FileSystemWatcher? _watcher;
        private Timer? _debounce;
        private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(200);
        private readonly string _watchDir;
        private const string TokenFileName = "token.dat";

        public TokenFileWatcher(IAuthService authService, ITrayStateService trayService)
        {
            _authService = authService;
            _trayService = trayService;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _watchDir = Path.Combine(appData, "Ixviro");
        }

        public Task StartAsync()
        {
            try
            {
                // The folder is created if missing, because FileSystemWatcher needs an existing
                // directory to attach to.
                if (!Directory.Exists(_watchDir))
                {
                    Directory.CreateDirectory(_watchDir);
                }

                _watcher = new FileSystemWatcher(_watchDir)
                {
                    Filter = TokenFileName,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                };

                FileSystemEventHandler handler = (s, e) =>
                {
                    // Disposing the previous timer cancels a callback that has not fired yet. A
                    // callback that is already running is not stopped.
                    _debounce?.Dispose();
                    _debounce = new Timer(async _ =>
                    {
                        try
                        {
                            string path = Path.Combine(_watchDir, TokenFileName);
                            string content;

                            // Read without a blocking wait; if locked, skip this change
                            try
                            {
                                // A read failure, such as the file still being locked or already
                                // deleted, drops this event. A later Changed event starts a new
                                // attempt.
                                content = File.ReadAllText(path);
                            }
                            catch (Exception ex)
                            {
                                ClientLogger.Log("TokenWatcher", "failed to read token file", ex);
                                return;
                            }

                            // Invalid content never reaches AuthenticateAsync, which sanitizes
                            // again with the same rule.
                            var sanitized = SanitizeToken(content);
                            if (sanitized is null)
                            {
                                ClientLogger.Log("TokenWatcher", "invalid token content. Skipping AuthenticateAsync.");
                            }
                            else
                            {
                                ClientLogger.Log("TokenWatcher", "token file read; invoking AuthenticateAsync");
                                await _authService.AuthenticateAsync(sanitized).ConfigureAwait(false);
                            }

                            try
                            {
                                // The file is deleted whether or not its content was valid, so
                                // each written token is consumed once.
                                File.Delete(path);
                                ClientLogger.Log("TokenWatcher", "token file deleted after consumption");
                            }
                            catch (Exception ex)
                            {
                                ClientLogger.Log("TokenWatcher", "failed to delete token file", ex);
                            }

                            // Refresh tray UI state.
                            await _trayService.RequestStatusAsync().ConfigureAwait(false);
                            await _trayService.RequestVpnStatusAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // Everything is caught here because the timer callback is an async
                            // void lambda. An exception escaping it would be rethrown on the
                            // thread pool and end the process.
                            ClientLogger.Log("TokenWatcher", "refresh error", ex);
                        }
                    }, null, DebounceDelay, Timeout.InfiniteTimeSpan);
                };

                // Only Created and Changed are handled; renames and deletions of the file are
                // ignored.
                _watcher.Created += handler;
                _watcher.Changed += handler;

                ClientLogger.Log("TokenWatcher", $"Watching '{Path.Combine(_watchDir, TokenFileName)}'");
            }
            catch (Exception ex)
            {
                // Start failures are logged and swallowed, so the application keeps running
                // without the watcher.
                ClientLogger.Log("TokenWatcher", "failed to start", ex);
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            try
            {
                if (_watcher is not null)
                {
                    // Events are switched off before disposal. Exceptions from either disposal
                    // step are ignored.
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                }
            }
            catch { }
            try
            {
                _debounce?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Same rule as in AuthService: trimmed, printable ASCII 32–126 only. Null or
        /// whitespace-only input gives null.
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
    }
}
