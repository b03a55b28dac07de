/*
 * Holds the configuration editor's state: the network, TLS and status child view models, plus
 * feedback about saving. The Load* helpers copy sections of appsettings.json into the children.
 * SaveAsync flattens them back into colon-separated keys, which ConfigurationService.Save turns
 * into nested JSON. A failed load at construction or a failed save is logged and shown in
 * SaveErrorMessage instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrodex.LicenseProxy.ConfigTool.Services;
using System.Security.Cryptography.X509Certificates;

namespace Garrodex.LicenseProxy.ConfigTool.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ConfigurationService _configService;
    private readonly WindowsServiceManager _serviceManager;

    public NetworkViewModel Network { get; }
    public SslViewModel Ssl { get; }
    public StatusViewModel Status { get; }

    [ObservableProperty] private string? _saveMessage;
    [ObservableProperty] private string? _saveErrorMessage;
    [ObservableProperty] private bool _isSaving;

    public MainViewModel(ConfigurationService configService, WindowsServiceManager serviceManager)
    {
        _configService = configService;
        _serviceManager = serviceManager;

        // Created here with new, so these are separate instances from the NetworkViewModel,
        // SslViewModel and StatusViewModel singletons that App registers in the container.
        Network = new NetworkViewModel();
        Ssl = new SslViewModel();
        // Status reports its busy state through this view model.
        Status = new StatusViewModel(serviceManager, configService, this);

        // Runs inside the constructor, and LoadConfiguration catches any exception, so an
        // unreadable or malformed file never stops this view model from being built.
        LoadConfiguration();
    }

    private void LoadConfiguration()
    {
        try
        {
            LoadConfig();

            AppLog.Info("Configuration loaded");
        }
        catch (Exception ex)
        {
            AppLog.Error("Failed to load configuration", ex);
            SaveErrorMessage = $"Failed to load configuration: {ex.Message}";
        }
    }

    private void LoadNetworkSettings(System.Text.Json.Nodes.JsonObject config)
    {
        // GetSection returns an empty object when the section is missing or is not an object, so
        // this check always passes; missing keys then fall back to empty strings or false.
        var dotRestSettings = _configService.GetSection(config, LicenseProxyConfigurationCore.DotRestSettingsSection);
        if (dotRestSettings != null)
        {
            Network.Url = dotRestSettings["Url"]?.GetValue<string>() ?? "";
            // The integer becomes text for an editable field, e.g. 45 becomes "45"; SaveAsync
            // parses it back.
            Network.KeepaliveInterval = dotRestSettings["KeepaliveInterval"]?.GetValue<int>().ToString() ?? "";
            Network.DefaultProbeEnabled = dotRestSettings["EnableDefaultProbe"]?.GetValue<bool>() ?? false;
            Network.LicenseCacheTimeoutMinutes = dotRestSettings["LicenseCacheTimeoutMinutes"]?.GetValue<int>().ToString() ?? "";
        }

        var dnsSettings = _configService.GetSection(config, LicenseProxyConfigurationCore.DnsSettingsSection);
        var domainArray = dnsSettings?["ConcurrencyVolumeLicenseHostname"]?.AsArray();
        if (domainArray != null)
        {
            foreach (var domainNode in domainArray)
            {
                // Empty or whitespace-only entries are skipped; the rest are appended to
                // DomainNames, which is not cleared first.
                if (domainNode?.GetValue<string>() is { } domainLine && !string.IsNullOrWhiteSpace(domainLine))
                    Network.DomainNames.Add(new DomainNameItem(domainLine));
            }
        }
    }

    private void LoadSslSettings(System.Text.Json.Nodes.JsonObject config)
    {
        // Reads the file again through LicenseProxyConfigurationCore rather than using the config
        // argument, so the TLS values reflect what is on disk.
        var proxyConfig = LicenseProxyConfigurationCore.Load(_configService.ConfigFilePath);
        if (!proxyConfig.Tls.HasCertificate)
        {
            Ssl.CertificateExists = false;
            return;
        }

        // Opens the certificate file with the stored password; a missing file or a wrong password
        // throws before any property below is set.
        var cert = new X509Certificate2(
            proxyConfig.Tls.CertificatePath!,
            proxyConfig.Tls.CertificatePassword);
        Ssl.CertificateThumbprint = cert.Thumbprint;
        Ssl.CertificateSubject = cert.Subject;
        // Set only once the certificate is read, so a failed read never lets SaveAsync write an
        // unset subject.
        Ssl.CertificateExists = true;
    }

    private async Task SaveAsync()
    {
        // Clears both messages first, so the result of an earlier save does not remain visible
        // next to the new one.
        IsSaving = true;
        SaveMessage = null;
        SaveErrorMessage = null;

        try
        {
            // Keys are compared case-insensitively, so two keys that differ only in letter case
            // overwrite each other instead of becoming separate JSON properties.
            var values = new Dictionary<string, System.Text.Json.Nodes.JsonNode?>(StringComparer.OrdinalIgnoreCase);

            // Network settings -> nested DotREST section
            values[$"{LicenseProxyConfigurationCore.DotRestSettingsSection}:Url"] = Network.Url;
            // Text that does not parse falls back to a default: "abc" saves 30 and "45" saves 45;
            // the cache timeout below falls back to 60 in the same way.
            values[$"{LicenseProxyConfigurationCore.DotRestSettingsSection}:KeepaliveInterval"] = int.TryParse(Network.KeepaliveInterval, out int keepalive) ? keepalive : 30;
            values[$"{LicenseProxyConfigurationCore.DotRestSettingsSection}:EnableDefaultProbe"] = Network.DefaultProbeEnabled;
            values[$"{LicenseProxyConfigurationCore.DotRestSettingsSection}:LicenseCacheTimeoutMinutes"] = int.TryParse(Network.LicenseCacheTimeoutMinutes, out int cacheTimeout) ? cacheTimeout : 60;

            // DNS domain names
            var domainArray = new System.Text.Json.Nodes.JsonArray();
            foreach (var item in Network.DomainNames)
            {
                if (!string.IsNullOrWhiteSpace(item.Value))
                    domainArray.Add(item.Value);
            }
            // If no name is non-blank, a null is stored and written as JSON null; the DNS section
            // still counts as supplied, so Save does not copy the previous file's DNS section
            // back.
            values[$"{LicenseProxyConfigurationCore.DnsSettingsSection}:ConcurrencyVolumeLicenseHostname"] =
                domainArray.Count > 0 ? domainArray : null;

            // TLS settings (only if certificate was assigned in UI)
            if (Ssl.CertificateExists)
            {
                // The path comes from the existing file, or from
                // WindowsServiceManager.CertificatePath when none is set; the password is likewise
                // copied from the file, not taken from the UI.
                values[$"{LicenseProxyConfigurationCore.TlsSettingsSection}:{LicenseProxyConfigurationCore.TlsSettings.CertificatePath}"] =
                    LicenseProxyConfigurationCore.Load(_configService.ConfigFilePath).Tls.CertificatePath ?? WindowsServiceManager.CertificatePath;
                values[$"{LicenseProxyConfigurationCore.TlsSettingsSection}:{LicenseProxyConfigurationCore.TlsSettings.CertificatePassword}"] =
                    LicenseProxyConfigurationCore.Load(_configService.ConfigFilePath).Tls.CertificatePassword;
                values[$"{LicenseProxyConfigurationCore.TlsSettingsSection}:{LicenseProxyConfigurationCore.TlsSettings.SubjectName}"] = Ssl.CertificateSubject;
                values[$"{LicenseProxyConfigurationCore.TlsSettingsSection}:{LicenseProxyConfigurationCore.TlsSettings.EnableClientCertificateValidation}"] = Ssl.IsClientCertificateValidationEnabled;
                values[$"{LicenseProxyConfigurationCore.TlsSettingsSection}:{LicenseProxyConfigurationCore.TlsSettings.ClientCertificateIssuerThumbprint}"] = Ssl.IssuerThumbprint;
                values[$"{LicenseProxyConfigurationCore.TlsSettingsSection}:{LicenseProxyConfigurationCore.TlsSettings.AcceptedClientThumbprints}"] = Ssl.ClientCertificateWhitelist;
            }

            // Save merges back only top-level sections absent from values, so keys in the DotREST,
            // DNS or TLS sections that are not listed here are dropped; when the TLS block above
            // is skipped, the previous TLS section is kept whole.
            _configService.Save(values);

            AppLog.Info("Configuration saved to appsettings.json");
            SaveMessage = "Configuration saved successfully!";
        }
        catch (Exception ex)
        {
            AppLog.Error("Failed to save configuration", ex);
            SaveErrorMessage = $"Failed to save configuration: {ex.Message}";
        }
        finally
        {
            // Reset in finally, so the busy flag clears after both success and failure.
            IsSaving = false;
        }
    }
}
