/*
 * Only initializes the XAML; MainWindow assigns the Status view model as context.
 */
using System.Windows.Controls;

namespace Garrodex.LicenseProxy.ConfigTool.Views;

public partial class StatusView : Page
{
    public StatusView()
    {
        InitializeComponent();
    }
}
