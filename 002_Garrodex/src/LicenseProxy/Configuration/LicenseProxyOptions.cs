/*
 * Holds upstream proxy settings bound from the LicenseProxy section; the Ssl subsection binds
 * separately to SslOptions.
 */
namespace Garrodex.LicenseProxy.Configuration;

public class LicenseProxyOptions
{
    public const string SectionName = "LicenseProxy";
    public bool DangerousAcceptAnyServerCertificate { get; set; }
    public string? ProxyAddress { get; set; }
    public string? ProxyUsername { get; set; }
    public string? ProxyPassword { get; set; }
}
