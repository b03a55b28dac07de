using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrodex.LicenseProxy.ConfigTool.ViewModels;

/// <summary>
/// One editable row of the license server host name list.
/// </summary>
public partial class DomainNameItem(string value) : ObservableObject
{
    [ObservableProperty] private string _value = value;
}
