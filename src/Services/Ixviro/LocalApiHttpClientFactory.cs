using System;
using System.IO.Pipes;
using System.Net.Http;
using Ixviro.Desktop.Configuration;

namespace Ixviro.Desktop.Services.Ixviro
{
    /// <summary>
    /// Creates HTTP clients that speak to the daemon's local API over its named pipe. On Linux
    /// .NET maps the pipe name to the Unix socket $TMPDIR/CoreFxPipe_&lt;name&gt;.
    /// </summary>
    public sealed class LocalApiHttpClientFactory
    {
        private const int ConnectTimeoutMilliseconds = 2000;
        private readonly AppConfig _config;

        public LocalApiHttpClientFactory(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// A new client on each call. The caller disposes it.
        /// </summary>
        public HttpClient CreatePipeClient()
        {
            var handler = new SocketsHttpHandler
            {
                ConnectCallback = async (_, cancellationToken) =>
                {
                    var pipe = new NamedPipeClientStream(".", _config.LocalApiPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    try
                    {
                        await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                        return pipe;
                    }
                    catch
                    {
                        await pipe.DisposeAsync().ConfigureAwait(false);
                        throw;
                    }
                },
            };

            // The host is never resolved: every connection goes through the pipe. It only gives the
            // relative localapi/v0/... paths a base.
            return new HttpClient(handler) { BaseAddress = new Uri("http://local-ixviro/") };
        }
    }
}
