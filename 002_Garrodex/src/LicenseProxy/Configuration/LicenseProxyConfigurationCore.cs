namespace Garrodex.LicenseProxy.Configuration;

/// <summary>
/// Section and key names of appsettings.json shared by the proxy and the configuration tool, and
/// the TLS values read from a settings file.
/// </summary>
public class LicenseProxyConfigurationCore
{
    public const string DotRestSettingsSection = "DotRestSettings";
    public const string DnsSettingsSection = "DnsSettings";
    public const string TlsSettingsSection = "TlsSettings";

    public static class TlsSettings
    {
        public const string CertificatePath = nameof(CertificatePath);
        public const string CertificatePassword = nameof(CertificatePassword);
        public const string SubjectName = nameof(SubjectName);
        public const string EnableClientCertificateValidation = nameof(EnableClientCertificateValidation);
        public const string ClientCertificateIssuerThumbprint = nameof(ClientCertificateIssuerThumbprint);
        public const string AcceptedClientThumbprints = nameof(AcceptedClientThumbprints);
    }

    public record TlsConfiguration(string? CertificatePath, string? CertificatePassword)
    {
        public bool HasCertificate => !string.IsNullOrEmpty(CertificatePath);
    }

    public TlsConfiguration Tls { get; private init; } = new(null, null);

    /// <summary>
    /// A missing file gives an empty configuration.
    /// </summary>
    public static LicenseProxyConfigurationCore Load(string path)
    {
        if (!File.Exists(path))
            return new LicenseProxyConfigurationCore();

        var tls = new ConfigurationBuilder().AddJsonFile(path).Build().GetSection(TlsSettingsSection);
        return new LicenseProxyConfigurationCore
        {
            Tls = new TlsConfiguration(tls[TlsSettings.CertificatePath], tls[TlsSettings.CertificatePassword])
        };
    }
}
