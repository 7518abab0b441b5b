using System.Threading.Tasks;

namespace Ixviro.Desktop.Services.Interfaces
{
    public interface INotificationService
    {
        Task ShowErrorAsync(string title, string message);
        Task ShowInfoAsync(string title, string message);
    }
}
