using System.Windows;
using System.Windows.Controls;
using Garrodex.LicenseProxy.ConfigTool.ViewModels;

namespace Garrodex.LicenseProxy.ConfigTool.Views;

public partial class SslView : Page
{
    public SslView()
    {
        InitializeComponent();
        // A PasswordBox does not bind, so the password is copied in when the view model arrives
        // and copied back on every change.
        DataContextChanged += (_, e) =>
            CertificatePasswordBox.Password = (e.NewValue as SslViewModel)?.CertificatePassword ?? string.Empty;
    }

    private void OnCertificatePasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SslViewModel ssl)
            ssl.CertificatePassword = CertificatePasswordBox.Password;
    }
}
