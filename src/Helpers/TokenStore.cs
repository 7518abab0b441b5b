using System;
using System.IO;
using System.Threading.Tasks;

namespace Ixviro.Desktop.Helpers
{
    /// <summary>
    /// Keeps the sign-in token in a file of its own under %LocalAppData%\Ixviro. This is not
    /// token.dat, which TokenFileWatcher consumes and deletes.
    /// </summary>
    public sealed class TokenStore
    {
        private readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixviro", "session.token");

        /// <summary>
        /// The saved token, or null when none is saved.
        /// </summary>
        public async Task<string?> LoadAsync()
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            return await File.ReadAllTextAsync(_path).ConfigureAwait(false);
        }

        public async Task SaveAsync(string token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, token).ConfigureAwait(false);
        }

        public Task ClearAsync()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
            return Task.CompletedTask;
        }
    }
}
