/*
 * Names the service and builds its data directory under the machine-wide common application data
 * folder, ending in garrodex/LicenseProxy.
 */
namespace Garrodex.LicenseProxy.Configuration;

public static class LicenseProxyPaths
{
    public const string ServiceName = "Garrodex.LicenseProxy";

    public static string GetDataPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "garrodex",
            "LicenseProxy");
    }
}
