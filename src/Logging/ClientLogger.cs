using System;
using System.IO;

namespace Ixviro.Desktop.Logging
{
    /// <summary>
    /// Appends timestamped lines to %LocalAppData%\Ixviro\client.log, falling back to the base
    /// directory, the same path that App.TryGetLogFilePath names. Thread-safe and never throws.
    /// </summary>
    public static class ClientLogger
    {
        private static readonly object Sync = new();
        private static string? _logFilePath;

        public static void Log(string category, string message) => Write(category, message, null);

        public static void Log(string category, string message, Exception exception) => Write(category, message, exception);

        private static void Write(string category, string message, Exception? exception)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}";
                if (exception is not null)
                {
                    line += Environment.NewLine + exception;
                }

                lock (Sync)
                {
                    _logFilePath ??= ResolveLogFilePath();
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never take the caller down.
            }
        }

        private static string ResolveLogFilePath()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(localAppData))
                {
                    var directory = Directory.CreateDirectory(Path.Combine(localAppData, "Ixviro"));
                    return Path.Combine(directory.FullName, "client.log");
                }
            }
            catch
            {
                // fall back to the base directory below
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.log");
        }
    }
}
