/*
 * Controls the proxy's Windows service by name through ServiceController, opening and disposing a
 * fresh controller on every call. A service that does not exist surfaces as
 * InvalidOperationException when Status is read; GetStatus and IsInstalled turn that into null or
 * false, while Start, Stop and Restart let it propagate.
 */
using System.ServiceProcess;

namespace Garrodex.LicenseProxy.ConfigTool.Services;

public class WindowsServiceManager
{
    private const string ServiceName = LicenseProxyPaths.ServiceName;

    /// <summary>
    /// The certificate file assumed when the configuration names none.
    /// </summary>
    public static string CertificatePath { get; } = Path.Combine(LicenseProxyPaths.GetDataPath(), "certificate.pfx");

    public ServiceControllerStatus? GetStatus()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public bool IsInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Reading Status is what forces the lookup that fails for a missing service.
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public void Start()
    {
        using var sc = new ServiceController(ServiceName);
        // Any other state, such as StartPending or Paused, makes this a no-op.
        if (sc.Status == ServiceControllerStatus.Stopped)
        {
            sc.Start();
            // Blocks the caller for up to 30 seconds and throws a timeout exception if Running is
            // not reached.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }
    }

    public void Stop()
    {
        using var sc = new ServiceController(ServiceName);
        if (sc.Status == ServiceControllerStatus.Running)
        {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
    }

    public void Restart()
    {
        // Stop waits until Stopped, so Start then sees Stopped and starts it; a service that was
        // already stopped is simply started.
        Stop();
        Start();
    }
}
