using System.Diagnostics;
using System.Threading.Tasks;
using Ixviro.Desktop.Configuration;

namespace Ixviro.Desktop.Services.Ixviro
{
    /// <summary>
    /// Runs the ixviro command-line tool without a window.
    /// </summary>
    public sealed class IxviroCliService
    {
        private readonly AppConfig _config;

        public IxviroCliService(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Runs the tool with the given arguments and waits for it to exit. A tool that cannot be
        /// started throws.
        /// </summary>
        public async Task<IxviroCliResult> IxviroAsync(string arguments)
        {
            var startInfo = new ProcessStartInfo(_config.IxviroCliPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };

            using var process = Process.Start(startInfo)!;
            var standardError = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            return new IxviroCliResult(process.ExitCode, standardError);
        }
    }

    public sealed record IxviroCliResult(int ExitCode, string StandardError);
}
