using System.Security.Cryptography.X509Certificates;

namespace Garrodex.LicenseProxy.Services;

public static class CertificateLoader
{
    /// <summary>
    /// Loads a PFX (PKCS#12) file with its private key.
    /// </summary>
    public static X509Certificate2 LoadFromFile(string path, string? password)
        => X509CertificateLoader.LoadPkcs12FromFile(path, password);

    /// <summary>
    /// Loads a single certificate without a key, PEM or DER encoded (.pem, .cer, .crt).
    /// </summary>
    public static X509Certificate2 LoadCaCertificate(string path)
        => X509CertificateLoader.LoadCertificateFromFile(path);
}
