/*
 * Copies a fixed set of environment variables onto a configuration builder as one in-memory
 * source, keyed by the section paths that LicenseProxyOptions and SslOptions bind from.
 * Configuration sources added later override earlier ones, so these values win only over sources
 * added before this call.
 */
using Microsoft.Extensions.Configuration;

namespace Garrodex.LicenseProxy.Configuration;

/// <summary>
/// Maps LICENSE_PROXY_* environment variables to configuration keys.
/// </summary>
public static class EnvironmentVariableMapping
{
    /// <summary>
    /// Keys are exact environment variable names; values are colon-separated configuration paths.
    /// </summary>
    private static readonly Dictionary<string, string> EnvToConfigMap = new()
    {
        ["LICENSE_PROXY_CERT_FILE"] = $"{LicenseProxyOptions.SectionName}:Ssl:CertificateFile",
        ["LICENSE_PROXY_CERT_PASSWORD"] = $"{LicenseProxyOptions.SectionName}:Ssl:CertificatePassword",
        ["LICENSE_PROXY_UPSTREAM_CA_FILE"] = $"{LicenseProxyOptions.SectionName}:Ssl:UpstreamCaCertificateFile",
        ["LICENSE_PROXY_PROXY_ADDRESS"] = $"{LicenseProxyOptions.SectionName}:ProxyAddress",
        ["LICENSE_PROXY_PROXY_USERNAME"] = $"{LicenseProxyOptions.SectionName}:ProxyUsername",
        ["LICENSE_PROXY_PROXY_PASSWORD"] = $"{LicenseProxyOptions.SectionName}:ProxyPassword",
        ["LICENSE_PROXY_ACCEPT_ANY_CERT"] = $"{LicenseProxyOptions.SectionName}:DangerousAcceptAnyServerCertificate",
    };

    public static IConfigurationBuilder AddLicenseProxyEnvironmentVariables(this IConfigurationBuilder builder)
    {
        var configValues = new Dictionary<string, string>();
        foreach (var (envKey, configKey) in EnvToConfigMap)
        {
            var value = Environment.GetEnvironmentVariable(envKey);
            // Null means the variable is unset; a variable that is set but empty is still copied.
            if (value is not null)
                configValues[configKey] = value;
        }

        // Adds no source at all when none of the variables is set.
        if (configValues.Count > 0)
            builder.AddInMemoryCollection(configValues);

        return builder;
    }
}
