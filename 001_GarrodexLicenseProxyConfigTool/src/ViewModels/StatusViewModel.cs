/*
 * Backs the status page: it refreshes once at construction and again every 3 seconds, reading the
 * service state through WindowsServiceManager and then polling the proxy's /health endpoint on the
 * port taken from the saved configuration. The results land in observable properties for binding.
 * The start, stop and restart commands run the blocking service calls on the thread pool, set
 * MainViewModel's busy flag and message around them, and refresh afterwards.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrodex.LicenseProxy.ConfigTool.Services;
using Garrodex.LicenseProxy.Configuration;

namespace Garrodex.LicenseProxy.ConfigTool.ViewModels;

public partial class StatusViewModel : ObservableObject
{
    private readonly WindowsServiceManager _serviceManager;
    private readonly ConfigurationService _configService;
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so property updates from the refresh happen
    /// on the dispatcher.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public StatusViewModel(
        WindowsServiceManager serviceManager,
        ConfigurationService configService,
        MainViewModel mainViewModel)
    {
        _serviceManager = serviceManager;
        _configService = configService;
        _mainViewModel = mainViewModel;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _timer.Tick += async (_, _) => await RefreshAllAsync();
        _timer.Start();

        // Starts the first refresh without waiting for the first tick and without blocking the
        // constructor.
        _ = RefreshAllAsync();
    }

    [ObservableProperty]
    private string _serviceStatusText = "Unknown";

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isStopped;

    [ObservableProperty]
    private string _healthStatus = "Unknown";

    [ObservableProperty]
    private string _upstreamStatus = string.Empty;

    [ObservableProperty]
    private string _upstreamError = string.Empty;

    [ObservableProperty]
    private long _totalRequests;

    [ObservableProperty]
    private long _successfulRequests;

    [ObservableProperty]
    private long _failedRequests;

    public string HealthCheckUrl => $"http://localhost:{GetHttpPort()}/health";

    [RelayCommand]
    private void OpenLogDirectory()
    {
        var logDir = Path.Combine(LicenseProxyPaths.GetDataPath(), "logs");
        // Created first so the shell has a folder to open even before the service has written any
        // log.
        Directory.CreateDirectory(logDir);
        Process.Start(new ProcessStartInfo(logDir) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenHealthCheck()
    {
        Process.Start(new ProcessStartInfo(HealthCheckUrl) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task StartServiceAsync()
    {
        try
        {
            _mainViewModel.IsBusy = true;
            _mainViewModel.BusyMessage = "Starting service...";
            // Run off the UI thread because Start can block for up to 30 seconds in WaitForStatus.
            await Task.Run(() => _serviceManager.Start());
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            // The error text lasts only until the next refresh, which rewrites ServiceStatusText.
            ServiceStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            _mainViewModel.IsBusy = false;
            _mainViewModel.BusyMessage = string.Empty;
        }
    }

    [RelayCommand]
    private async Task StopServiceAsync()
    {
        try
        {
            _mainViewModel.IsBusy = true;
            _mainViewModel.BusyMessage = "Stopping service...";
            await Task.Run(() => _serviceManager.Stop());
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            ServiceStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            _mainViewModel.IsBusy = false;
            _mainViewModel.BusyMessage = string.Empty;
        }
    }

    [RelayCommand]
    private async Task RestartServiceAsync()
    {
        try
        {
            _mainViewModel.IsBusy = true;
            _mainViewModel.BusyMessage = "Restarting service...";
            await Task.Run(() => _serviceManager.Restart());
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            ServiceStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            _mainViewModel.IsBusy = false;
            _mainViewModel.BusyMessage = string.Empty;
        }
    }

    private async Task RefreshAllAsync()
    {
        RefreshServiceStatus();
        await RefreshHealthAsync();
    }

    private void RefreshServiceStatus()
    {
        var status = _serviceManager.GetStatus();
        // GetStatus returns null only when the service cannot be found.
        IsInstalled = status != null;

        if (status == null)
        {
            ServiceStatusText = "Not installed";
            IsRunning = false;
            IsStopped = false;
            return;
        }

        ServiceStatusText = status.Value.ToString();
        IsRunning = status.Value == ServiceControllerStatus.Running;
        // Pending states such as StartPending leave both IsRunning and IsStopped false.
        IsStopped = status.Value == ServiceControllerStatus.Stopped;
    }

    private async Task RefreshHealthAsync()
    {
        var port = GetHttpPort();
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Any HTTP status, including 503, arrives here; only connection failures and timeouts
            // throw.
            var response = await client.GetAsync($"http://localhost:{port}/health");

            var content = await response.Content.ReadAsStringAsync();
            // This first guess comes from the status code and is replaced by upstream.status when
            // the body has one.
            HealthStatus = response.IsSuccessStatusCode ? "Healthy" : "Degraded";

            try
            {
                // A non-JSON body or a property of an unexpected type throws into the catch below;
                // fields assigned before the throw keep their new values.
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                if (root.TryGetProperty("upstream", out var upstream))
                {
                    var status = upstream.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : null;
                    var description = upstream.TryGetProperty("description", out var descProp) ? descProp.GetString() : null;
                    var error = upstream.TryGetProperty("error", out var errorProp) ? errorProp.GetString() : null;
                    var sslError = upstream.TryGetProperty("sslError", out var sslProp) ? sslProp.GetString() : null;

                    // A body of {"upstream":{"status":"Unhealthy"}} shows "Unhealthy" whatever the
                    // status code was.
                    HealthStatus = status ?? HealthStatus;
                    UpstreamStatus = description ?? string.Empty;

                    var errorParts = new List<string>();
                    if (sslError != null)
                    {
                        errorParts.Add($"HTTPS: {sslError}");
                    }

                    // Skips the error when it repeats the description already shown in
                    // UpstreamStatus.
                    if (error != null && error != description)
                    {
                        errorParts.Add(error);
                    }

                    // With sslError "x" and error "y" this yields "HTTPS: x" and "y" on two lines;
                    // with neither it clears the previous error.
                    UpstreamError = string.Join('\n', errorParts);

                    // Counters absent from the body keep their earlier values.
                    if (upstream.TryGetProperty("totalRequests", out var total))
                    {
                        TotalRequests = total.GetInt64();
                    }

                    if (upstream.TryGetProperty("successfulRequests", out var success))
                    {
                        SuccessfulRequests = success.GetInt64();
                    }

                    if (upstream.TryGetProperty("failedRequests", out var failed))
                    {
                        FailedRequests = failed.GetInt64();
                    }
                }
            }
            catch
            {
                // JSON parsing is best-effort
            }
        }
        catch (HttpRequestException)
        {
            // Covers refused connections; the upstream fields and counters keep their last values.
            HealthStatus = "Proxy unreachable";
        }
        catch (TaskCanceledException)
        {
            // Timeout: a proxy that accepts but never answers is not shown as its last status.
            HealthStatus = "Proxy not responding";
        }
    }

    private int GetHttpPort()
    {
        try
        {
            // Read from disk on every call, so edits saved elsewhere take effect on the next
            // refresh; a malformed file throws and falls back to the default.
            var config = _configService.LoadConfig();
            var url = _configService.GetValue(config, "Kestrel:Endpoints:Http:Url");
            if (url != null)
            {
                var colonIdx = url.LastIndexOf(':');
                if (colonIdx >= 0 && int.TryParse(url[(colonIdx + 1)..], out var port))
                {
                    return port;
                }
            }
        }
        catch
        {
            // Default
        }

        // Used when the Url is absent, has no parsable port, or the config cannot be read.
        return 5080;
    }
}
