/*
 * Implements INotificationService by discarding every error and info message. Both methods return
 * an already completed task, so awaiting callers continue at once and nothing is shown.
 */
using System.Threading.Tasks;
using Ixviro.Desktop.Services.Interfaces;

namespace Ixviro.Desktop.Services.Stubs
{
    /// <summary>
    /// 通知サービスのスタブ
    /// </summary>
    internal sealed class NotificationServiceStub : INotificationService
    {
        public Task ShowErrorAsync(string title, string message)
        {
            return Task.CompletedTask;
        }

        public Task ShowInfoAsync(string title, string message)
        {
            return Task.CompletedTask;
        }
    }
}
