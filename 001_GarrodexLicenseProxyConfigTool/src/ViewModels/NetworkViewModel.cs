/*
 * Copies the Network page's settings between a JSON configuration tree and bindable properties.
 * LoadFrom reads the DotRestSettings values through ConfigurationService's typed getters and
 * rebuilds DomainNames from the DnsSettings host name array. SaveTo writes the properties back
 * into a tree that the caller then saves, and the two commands edit DomainNames in between.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrodex.LicenseProxy.ConfigTool.Services;

namespace Garrodex.LicenseProxy.ConfigTool.ViewModels;

public partial class NetworkViewModel : ObservableObject
{
    private const string DotRest = LicenseProxyConfigurationCore.DotRestSettingsSection;
    private const string HostNameList = "ConcurrencyVolumeLicenseHostname";

    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _keepaliveInterval = string.Empty;
    [ObservableProperty] private bool _defaultProbeEnabled;
    [ObservableProperty] private string _licenseCacheTimeoutMinutes = string.Empty;

    public ObservableCollection<DomainNameItem> DomainNames { get; } = [];

    public void LoadFrom(ConfigurationService svc, JsonNode config)
    {
        // Paths are colon-separated keys into nested objects, here DotRestSettings and then Url.
        Url = svc.GetValue(config, $"{DotRest}:Url") ?? string.Empty;
        // Numbers are kept as text for editing, and SaveTo parses them back.
        KeepaliveInterval = svc.GetIntValue(config, $"{DotRest}:KeepaliveInterval")?.ToString() ?? string.Empty;
        DefaultProbeEnabled = svc.GetBoolValue(config, $"{DotRest}:EnableDefaultProbe") ?? false;
        LicenseCacheTimeoutMinutes = svc.GetIntValue(config, $"{DotRest}:LicenseCacheTimeoutMinutes")?.ToString() ?? string.Empty;

        // Cleared first, so loading again replaces the rows instead of adding to them.
        DomainNames.Clear();
        // A missing section or key, or a value that is not an array, leaves the list empty.
        if (config[LicenseProxyConfigurationCore.DnsSettingsSection]?[HostNameList] is JsonArray hostNames)
        {
            foreach (var hostName in hostNames)
            {
                // Null entries and blank strings are skipped; an element that is not a JSON string
                // makes GetValue<string> throw.
                if (hostName?.GetValue<string>() is { } value && !string.IsNullOrWhiteSpace(value))
                    DomainNames.Add(new DomainNameItem(value));
            }
        }
    }

    /// <summary>
    /// For example, KeepaliveInterval "45" is saved as 45, while "abc" in
    /// LicenseCacheTimeoutMinutes fails int.TryParse and is saved as 60.
    /// </summary>
    public void SaveTo(ConfigurationService svc, JsonNode config)
    {
        svc.SetValue(config, $"{DotRest}:Url", Url);
        // Text that is not a number saves the default of 30, or 60 for the cache timeout.
        svc.SetValue(config, $"{DotRest}:KeepaliveInterval", int.TryParse(KeepaliveInterval, out var keepalive) ? keepalive : 30);
        svc.SetValue(config, $"{DotRest}:EnableDefaultProbe", DefaultProbeEnabled);
        svc.SetValue(config, $"{DotRest}:LicenseCacheTimeoutMinutes", int.TryParse(LicenseCacheTimeoutMinutes, out var timeout) ? timeout : 60);

        // Blank rows are not saved.
        (config[LicenseProxyConfigurationCore.DnsSettingsSection] ??= new JsonObject())[HostNameList] = new JsonArray(
            DomainNames.Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .Select(item => JsonValue.Create(item.Value)).ToArray());
    }

    /// <summary>
    /// A new row starts blank.
    /// </summary>
    [RelayCommand]
    private void AddDomainName() => DomainNames.Add(new DomainNameItem(string.Empty));

    /// <summary>
    /// Removes that exact row object; an item that is not in the list leaves the list unchanged.
    /// </summary>
    [RelayCommand]
    private void RemoveDomainName(DomainNameItem item) => DomainNames.Remove(item);
}
