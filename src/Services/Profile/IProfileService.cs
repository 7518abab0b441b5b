using System.Threading.Tasks;
using Ixviro.Desktop.Models;

namespace Ixviro.Desktop.Services.Profile
{
    public interface IProfileService
    {
        Task<ProfilesResponse?> GetProfilesAsync();
        Task<bool> SwitchProfileAsync(string profileId);
        Task<bool> SwitchToEmptyProfileAsync();
    }
}
