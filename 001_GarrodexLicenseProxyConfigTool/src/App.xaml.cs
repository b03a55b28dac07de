/*
 * Builds the dependency-injection container once at startup and exposes it through App.Services;
 * services and view models are shared singletons, while pages are created anew on each resolve.
 */
using Microsoft.Extensions.DependencyInjection;
using Garrodex.LicenseProxy.ConfigTool.Services;
using Garrodex.LicenseProxy.ConfigTool.ViewModels;
using Garrodex.LicenseProxy.ConfigTool.Views;

namespace Garrodex.LicenseProxy.ConfigTool;

public partial class App : System.Windows.Application
{
    public static ServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Assigned before base.OnStartup, so handlers of the Startup event it raises can already
        // resolve from Services.
        Services = ConfigureServices(new ServiceCollection())
            .BuildServiceProvider();
        base.OnStartup(e);
    }

    public static IServiceCollection ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ConfigurationService>();
        services.AddSingleton<WindowsServiceManager>();

        services.AddSingleton<MainViewModel>();
        services.AddSingleton<NetworkViewModel>();
        services.AddSingleton<SslViewModel>();
        services.AddSingleton<StatusViewModel>();

        // Transient: every resolve of a page type creates a new page instance.
        services.AddTransient<NetworkView>();
        services.AddTransient<SslView>();
        services.AddTransient<DnsView>();
        services.AddTransient<StatusView>();

        return services;
    }
}
