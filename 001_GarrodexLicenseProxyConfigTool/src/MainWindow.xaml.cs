/*
 * Sets up the main window: MainViewModel comes from App.Services and becomes the data context, and
 * each of the four frames gets a page resolved from the same container, bound to the matching part
 * of that view model; the DNS page gets null.
 */
using System.Windows;
using System.Windows.Controls;
using Garrodex.LicenseProxy.ConfigTool.ViewModels;
using Garrodex.LicenseProxy.ConfigTool.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Garrodex.LicenseProxy.ConfigTool;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var viewModel = App.Services.GetRequiredService<MainViewModel>();
        DataContext = viewModel;

        // The pages edit the main view model's own Network, Ssl and Status, which Save reads.
        NetworkFrame.Content = CreatePage<NetworkView>(viewModel.Network);
        SslFrame.Content = CreatePage<SslView>(viewModel.Ssl);
        DnsFrame.Content = CreatePage<DnsView>(null);
        StatusFrame.Content = CreatePage<StatusView>(viewModel.Status);
    }

    /// <summary>
    /// GetRequiredService throws if TPage is not registered in App.Services.
    /// </summary>
    private static Page CreatePage<TPage>(object? dataContext) where TPage : Page
    {
        var page = App.Services.GetRequiredService<TPage>();
        page.DataContext = dataContext;
        return page;
    }
}
