using System;

namespace Ixviro.Desktop.Configuration
{
    /// <summary>
    /// Where the daemon's local API and the command-line tool are found. Each setting can be
    /// overridden by an environment variable.
    /// </summary>
    public sealed class AppConfig
    {
        /// <summary>
        /// The named pipe of the daemon's local API (IXVIRO_LOCALAPI_PIPE).
        /// </summary>
        public string LocalApiPipeName { get; } = FromEnvironment("IXVIRO_LOCALAPI_PIPE", "ixviro-localapi");

        /// <summary>
        /// The ixviro command-line tool (IXVIRO_CLI), found on PATH when not a full path.
        /// </summary>
        public string IxviroCliPath { get; } = FromEnvironment("IXVIRO_CLI", "ixviro");

        private static string FromEnvironment(string variable, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
