/*
 * Holds the HTTPS endpoint and certificate settings shown in the configuration tool and moves them
 * to and from a JSON configuration tree through ConfigurationService. LoadFrom fills the
 * properties from the tree and then refreshes the certificate summaries, Validate checks them, and
 * SaveTo writes them back or removes them when HTTPS is off. The browse commands let the user pick
 * a PFX file, a CA file or a certificate from a Windows store, and each pick updates the matching
 * summary text. Each change to HttpsEnabled, whether made by the user or by LoadFrom, is passed on
 * through the HttpsEnabledChanged event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrodex.LicenseProxy.ConfigTool.Services;
using Garrodex.LicenseProxy.Services;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Garrodex.LicenseProxy.ConfigTool.ViewModels;

public partial class SslViewModel : ObservableObject
{
    /// <summary>
    /// Raised with the new value by the toolkit-generated setter, which calls OnHttpsEnabledChanged
    /// only when the value actually differs.
    /// </summary>
    public event EventHandler<bool>? HttpsEnabledChanged;

    [ObservableProperty]
    private bool _httpsEnabled;

    [ObservableProperty]
    private int _httpsPort = 5443;

    [ObservableProperty]
    private string _certificateFile = string.Empty;

    [ObservableProperty]
    private string _certificatePassword = string.Empty;

    [ObservableProperty]
    private string _certificateStoreThumbprint = string.Empty;

    [ObservableProperty]
    private string _certificateStoreSubject = string.Empty;

    [ObservableProperty]
    private string _certificateStoreName = "My";

    /// <summary>
    /// BrowseCertificateStore treats any value other than "CurrentUser" as LocalMachine.
    /// </summary>
    [ObservableProperty]
    private string _certificateStoreLocation = "LocalMachine";

    [ObservableProperty]
    private string _upstreamCaCertificateFile = string.Empty;

    /// <summary>
    /// Display text for the server certificate, set by UpdateCertificateInfo, by the store picker,
    /// or to an error message.
    /// </summary>
    [ObservableProperty]
    private string _certificateInfo = string.Empty;

    [ObservableProperty]
    private string _caCertificateInfo = string.Empty;

    // The TlsSettings section's certificate, read by MainViewModel.LoadSslSettings and written by SaveAsync.
    [ObservableProperty] private bool _certificateExists;
    [ObservableProperty] private string? _certificateThumbprint;
    [ObservableProperty] private string? _certificateSubject;
    [ObservableProperty] private bool _isClientCertificateValidationEnabled;
    [ObservableProperty] private string? _issuerThumbprint;
    [ObservableProperty] private string? _clientCertificateWhitelist;

    partial void OnHttpsEnabledChanged(bool value)
        => HttpsEnabledChanged?.Invoke(this, value);

    public void LoadFrom(ConfigurationService svc, JsonNode config)
    {
        // The presence of this URL key alone decides whether HTTPS counts as enabled.
        var httpsUrl = svc.GetValue(config, "Kestrel:Endpoints:Https:Url");
        HttpsEnabled = httpsUrl != null;
        if (httpsUrl != null && TryParsePort(httpsUrl, out var port))
            HttpsPort = port;

        // Missing keys fall back to their defaults, so reloading clears values left over from a
        // previously loaded configuration.
        CertificateFile = svc.GetValue(config, "LicenseProxy:Ssl:CertificateFile") ?? string.Empty;
        CertificatePassword = svc.GetValue(config, "LicenseProxy:Ssl:CertificatePassword") ?? string.Empty;
        CertificateStoreThumbprint = svc.GetValue(config, "LicenseProxy:Ssl:CertificateStoreThumbprint") ?? string.Empty;
        CertificateStoreSubject = svc.GetValue(config, "LicenseProxy:Ssl:CertificateStoreSubject") ?? string.Empty;
        CertificateStoreName = svc.GetValue(config, "LicenseProxy:Ssl:CertificateStoreName") ?? "My";
        CertificateStoreLocation = svc.GetValue(config, "LicenseProxy:Ssl:CertificateStoreLocation") ?? "LocalMachine";
        UpstreamCaCertificateFile = svc.GetValue(config, "LicenseProxy:Ssl:UpstreamCaCertificateFile") ?? string.Empty;

        // Runs only after every field is set, because the summaries read CertificateFile,
        // CertificatePassword, CertificateStoreThumbprint and the CA path.
        UpdateCertificateInfo();
        UpdateCaCertificateInfo();
    }

    /// <summary>
    /// Returns false only together with an error. A warning still returns true, so the caller may
    /// go on and save.
    /// </summary>
    public bool Validate(out string? error, out string? warning)
    {
        error = null;
        warning = null;

        if (!HttpsEnabled) return true;

        bool hasManualCert = !string.IsNullOrWhiteSpace(CertificateFile);
        // A thumbprint or a subject is enough to count as a store certificate. The store name and
        // location are not checked.
        bool hasStoreCert = !string.IsNullOrWhiteSpace(CertificateStoreThumbprint) ||
                            !string.IsNullOrWhiteSpace(CertificateStoreSubject);

        if (!hasManualCert && !hasStoreCert)
        {
            error = "HTTPS is enabled but no certificate is configured. " +
                    "Please select a PFX file or a certificate from the store.";
            return false;
        }

        // A missing file is only a warning, because the check runs on this machine at validation
        // time.
        if (hasManualCert && !File.Exists(CertificateFile))
            warning = $"Certificate file not found: {CertificateFile}\n\nThe service may fail to start if the file is not accessible.";

        return true;
    }

    public void SaveTo(ConfigurationService svc, JsonNode config)
    {
        if (HttpsEnabled)
        {
            svc.SetValue(config, "Kestrel:Endpoints:Https:Url", $"https://+:{HttpsPort}");
            svc.SetValue(config, "LicenseProxy:Ssl:CertificateFile", CertificateFile);
            svc.SetValue(config, "LicenseProxy:Ssl:CertificatePassword", CertificatePassword);
            svc.SetValue(config, "LicenseProxy:Ssl:CertificateStoreThumbprint", CertificateStoreThumbprint);
            svc.SetValue(config, "LicenseProxy:Ssl:CertificateStoreSubject", CertificateStoreSubject);
            svc.SetValue(config, "LicenseProxy:Ssl:CertificateStoreName", CertificateStoreName);
            svc.SetValue(config, "LicenseProxy:Ssl:CertificateStoreLocation", CertificateStoreLocation);
        }
        else
        {
            // Removes the whole Kestrel HTTPS endpoint section and then each Ssl key one by one.
            svc.RemoveSection(config, "Kestrel:Endpoints:Https");
            svc.RemoveSection(config, "LicenseProxy:Ssl:CertificateFile");
            svc.RemoveSection(config, "LicenseProxy:Ssl:CertificatePassword");
            svc.RemoveSection(config, "LicenseProxy:Ssl:CertificateStoreThumbprint");
            svc.RemoveSection(config, "LicenseProxy:Ssl:CertificateStoreSubject");
            svc.RemoveSection(config, "LicenseProxy:Ssl:CertificateStoreName");
            svc.RemoveSection(config, "LicenseProxy:Ssl:CertificateStoreLocation");
        }

        // Written whether or not HTTPS is enabled, even when the path is empty.
        svc.SetValue(config, "LicenseProxy:Ssl:UpstreamCaCertificateFile", UpstreamCaCertificateFile);
    }

    [RelayCommand]
    private void BrowseCertificateFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PFX files (*.pfx)|*.pfx|All files (*.*)|*.*",
            Title = "Select PFX Certificate"
        };

        if (dialog.ShowDialog() == true)
        {
            CertificateFile = dialog.FileName;
            // The store thumbprint is left unchanged. Loading uses the current password, so if the
            // password is not entered yet the summary may show a load error.
            UpdateCertificateInfo();
        }
    }

    [RelayCommand]
    private void BrowseCaCertificateFile()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Certificate files (*.pem;*.cer;*.crt)|*.pem;*.cer;*.crt|All files (*.*)|*.*",
            Title = "Select CA Certificate"
        };

        if (dialog.ShowDialog() == true)
        {
            UpstreamCaCertificateFile = dialog.FileName;
            // A cancelled dialog leaves both the path and the summary as they were.
            UpdateCaCertificateInfo();
        }
    }

    [RelayCommand]
    private void BrowseCertificateStore()
    {
        try
        {
            // Any value other than "CurrentUser", including a misspelling, opens LocalMachine.
            var location = CertificateStoreLocation == "CurrentUser"
                ? StoreLocation.CurrentUser
                : StoreLocation.LocalMachine;

            using var store = new X509Store(CertificateStoreName, location);
            store.Open(OpenFlags.ReadOnly);

            // The Windows selection dialog returns an empty collection when the user cancels, so
            // nothing changes.
            var certs = X509Certificate2UI.SelectFromCollection(
                store.Certificates, "Select Certificate",
                "Choose a certificate for the HTTPS endpoint:",
                X509SelectionFlag.SingleSelection);

            if (certs.Count > 0)
            {
                // Clearing the file and password stops UpdateCertificateInfo from showing the
                // file's certificate. CertificateStoreSubject is not changed.
                CertificateStoreThumbprint = certs[0].Thumbprint;
                CertificateFile = string.Empty;
                CertificatePassword = string.Empty;
                CertificateInfo = FormatCertInfo(certs[0]);
            }
        }
        catch (Exception ex)
        {
            // Failures to open the store or to show the dialog are reported in the summary instead
            // of being thrown.
            CertificateInfo = $"Error: {ex.Message}";
        }
    }

    private void UpdateCertificateInfo()
    {
        // An existing file takes priority over the store thumbprint. Otherwise the summary shows
        // the thumbprint or a placeholder.
        if (string.IsNullOrEmpty(CertificateFile) || !File.Exists(CertificateFile))
        {
            CertificateInfo = string.IsNullOrEmpty(CertificateStoreThumbprint)
                ? "No certificate configured"
                : $"Store thumbprint: {CertificateStoreThumbprint}";
            return;
        }

        try
        {
            using var cert = CertificateLoader.LoadFromFile(CertificateFile, CertificatePassword);
            CertificateInfo = FormatCertInfo(cert);
        }
        catch (Exception ex)
        {
            CertificateInfo = $"Error loading cert: {ex.Message}";
        }
    }

    private void UpdateCaCertificateInfo()
    {
        if (string.IsNullOrEmpty(UpstreamCaCertificateFile) || !File.Exists(UpstreamCaCertificateFile))
        {
            // An empty summary means no readable CA file is set.
            CaCertificateInfo = string.Empty;
            return;
        }

        try
        {
            using var cert = CertificateLoader.LoadCaCertificate(UpstreamCaCertificateFile);
            // Formats the expiry date in the current culture's short date pattern.
            CaCertificateInfo = $"{cert.Subject} (expires {cert.NotAfter:d})";
        }
        catch (Exception ex)
        {
            CaCertificateInfo = $"Error: {ex.Message}";
        }
    }

    private static string FormatCertInfo(X509Certificate2 cert)
        => $"{cert.Subject}\nExpires: {cert.NotAfter:d}\nThumbprint: {cert.Thumbprint}";

    private static bool TryParsePort(string url, out int port)
    {
        port = 0;
        var colonIndex = url.LastIndexOf(':');
        if (colonIndex < 0) return false;
        var portStr = url[(colonIndex + 1)..];
        return int.TryParse(portStr, out port);
    }
}
