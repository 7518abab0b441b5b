using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Ixviro.Desktop.Logging;
using Ixviro.Desktop.Models;
using Ixviro.Desktop.Services.Ixviro;

namespace Ixviro.Desktop.Services.Profile
{
    /// <summary>
    /// Lists and switches the daemon's accounts (profiles) through its local API.
    /// </summary>
    internal sealed class ProfileService : IProfileService
    {
        private readonly LocalApiHttpClientFactory _localApiClientFactory;

        public ProfileService(LocalApiHttpClientFactory localApiClientFactory)
        {
            _localApiClientFactory = localApiClientFactory;
        }

        /// <summary>
        /// Throws when the daemon cannot be reached. The caller catches it.
        /// </summary>
        public async Task<ProfilesResponse?> GetProfilesAsync()
        {
            using var httpClient = _localApiClientFactory.CreatePipeClient();
            return await httpClient.GetFromJsonAsync<ProfilesResponse>("localapi/v0/profiles").ConfigureAwait(false);
        }

        public Task<bool> SwitchProfileAsync(string profileId)
        {
            return SendSwitchAsync(HttpMethod.Post, "localapi/v0/profiles/" + Uri.EscapeDataString(profileId));
        }

        public Task<bool> SwitchToEmptyProfileAsync()
        {
            return SendSwitchAsync(HttpMethod.Put, "localapi/v0/profiles/");
        }

        /// <summary>
        /// A failed switch is logged and reported as false, never thrown.
        /// </summary>
        private async Task<bool> SendSwitchAsync(HttpMethod method, string path)
        {
            try
            {
                using var httpClient = _localApiClientFactory.CreatePipeClient();
                using var request = new HttpRequestMessage(method, path);
                using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    ClientLogger.Log("Profile", $"{method} {path} failed: {(int)response.StatusCode}");
                }
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                ClientLogger.Log("Profile", $"{method} {path} failed", ex);
                return false;
            }
        }
    }
}
