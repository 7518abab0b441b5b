using System;
using Microsoft.Extensions.DependencyInjection;
using Ixviro.Desktop.Configuration;
using Ixviro.Desktop.Helpers;
using Ixviro.Desktop.Services;
using Ixviro.Desktop.Services.Auth;
using Ixviro.Desktop.Services.Interfaces;
using Ixviro.Desktop.Services.Ixviro;
using Ixviro.Desktop.Services.Profile;
using Ixviro.Desktop.Services.Stubs;
using Ixviro.Desktop.Services.Vpn;
using Ixviro.Desktop.ViewModels;

namespace Ixviro.Desktop.DI
{
    /// <summary>
    /// Builds the app's services, all singletons. Disposing it disposes them, which stops the bus
    /// loop.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        private readonly ServiceProvider _provider;

        public AppHost()
        {
            var services = new ServiceCollection();
            services.AddSingleton<AppConfig>();
            services.AddSingleton<TokenStore>();
            services.AddSingleton<LocalApiHttpClientFactory>();
            services.AddSingleton<IxviroCliService>();
            services.AddSingleton<ITrayStateService, TrayStateService>();
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<IVpnService, VpnService>();
            services.AddSingleton<IProfileService, ProfileService>();
            services.AddSingleton<TrayViewModel>();
            // The stubs are the only implementations of these two that the app has: they show
            // nothing and start nothing. MainWindow shows its notices through the tray icon.
            services.AddSingleton<INotificationService, NotificationServiceStub>();
            services.AddSingleton<IIxviroProcessService, IxviroProcessServiceStub>();
            _provider = services.BuildServiceProvider();
        }

        public IServiceProvider Services => _provider;

        public void Dispose() => _provider.Dispose();
    }
}
