namespace Garrodex.LicenseProxy.ConfigTool.Services;

/// <summary>
/// Appends the tool's messages to configtool.log in the data folder's logs, the folder that the
/// Status page opens.
/// </summary>
public static class AppLog
{
    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

    private static void Write(string level, string message)
    {
        var logDir = Path.Combine(LicenseProxyPaths.GetDataPath(), "logs");
        Directory.CreateDirectory(logDir);
        File.AppendAllText(Path.Combine(logDir, "configtool.log"),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
    }
}
