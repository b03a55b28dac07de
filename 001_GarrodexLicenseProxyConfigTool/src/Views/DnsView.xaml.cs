/*
 * Page whose hyperlink handler opens the link in the system browser rather than inside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Garrodex.LicenseProxy.ConfigTool;

namespace Garrodex.LicenseProxy.ConfigTool.Views;

public partial class DnsView : Page
{
    public DnsView()
    {
        InitializeComponent();
    }

    private void OnGuideNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marks the event handled, so the frame does not also navigate.
        e.Handled = true;
    }
}
