using System.Threading.Tasks;
using Ixviro.Desktop.Models;

namespace Ixviro.Desktop.Services.Interfaces
{
    public interface IVpnService
    {
        Task<VpnState> GetStatusAsync();
        Task<VpnState> StartAsync();
        Task<VpnState> StopAsync();
    }
}
