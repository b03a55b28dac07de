/*
 * Holds TLS settings bound from LicenseProxy:Ssl: a server certificate taken from a file or from
 * an X509 store, plus an optional upstream CA file.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garrodex.LicenseProxy.Configuration;

public class SslOptions
{
    public const string SectionName = "LicenseProxy:Ssl";
    public string? CertificateFile { get; set; }
    public string? CertificatePassword { get; set; }
    public string? CertificateStoreThumbprint { get; set; }
    public string? CertificateStoreSubject { get; set; }
    public string CertificateStoreName { get; set; } = "My";
    public StoreLocation CertificateStoreLocation { get; set; } = StoreLocation.LocalMachine;
    public string? UpstreamCaCertificateFile { get; set; }

    /// <summary>
    /// True if a file, thumbprint or subject is given; the store name and location have defaults,
    /// so they don't count.
    /// </summary>
    public bool HasCertificate =>
        !string.IsNullOrEmpty(CertificateFile) ||
        !string.IsNullOrEmpty(CertificateStoreThumbprint) ||
        !string.IsNullOrEmpty(CertificateStoreSubject);
}
