/*
 * Only initializes the XAML; MainWindow assigns its NetworkViewModel data context.
 */
using System.Windows.Controls;

namespace Garrodex.LicenseProxy.ConfigTool.Views;

public partial class NetworkView : Page
{
    public NetworkView()
    {
        InitializeComponent();
    }
}
