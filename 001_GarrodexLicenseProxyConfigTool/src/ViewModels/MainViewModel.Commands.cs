/*
 * Holds the main window's busy state and its save, save-and-restart and cancel commands. Loading
 * and saving both start from the config root returned by the config service, and the Network and
 * Ssl sections read from or write into that root. Every save first validates the Ssl section, then
 * builds the root and persists it.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrodex.LicenseProxy.ConfigTool.Services;

namespace Garrodex.LicenseProxy.ConfigTool.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Setting IsBusy also raises a change for IsNotBusy, so bindings to the inverse refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool _isBusy;

    public bool IsNotBusy => !IsBusy;

    [ObservableProperty]
    private string _busyMessage = string.Empty;

    private void LoadConfig()
    {
        var root = _configService.LoadConfig();
        Network.LoadFrom(_configService, root);
        Ssl.LoadFrom(_configService, root);
    }

    private bool ValidateConfig()
    {
        // An SSL error blocks the save outright, while a warning only asks the user, and answering
        // No cancels the save.
        if (!Ssl.Validate(out var sslError, out var sslWarning))
        {
            MessageBox.Show(sslError, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        if (sslWarning is not null)
        {
            var result = MessageBox.Show(
                $"{sslWarning}\n\nSave anyway?",
                "Warning",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes;
        }

        return true;
    }

    private System.Text.Json.Nodes.JsonNode BuildConfig()
    {
        // Begins from a freshly loaded root, so any settings the two sections do not write keep
        // their loaded values.
        var root = _configService.LoadConfig();
        Network.SaveTo(_configService, root);
        Ssl.SaveTo(_configService, root);
        return root;
    }

    [RelayCommand]
    private void Save()
    {
        if (!ValidateConfig())
            return;

        try
        {
            var config = BuildConfig();
            _configService.SaveConfig(config);
            MessageBox.Show("Configuration saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task SaveAndRestartAsync()
    {
        if (!ValidateConfig())
            return;

        try
        {
            IsBusy = true;
            BusyMessage = "Saving configuration...";

            // BuildConfig stays on the calling thread, and only the file write and the restart run
            // on the thread pool.
            var config = BuildConfig();
            await Task.Run(() => _configService.SaveConfig(config));

            BusyMessage = "Restarting service...";
            // The restart runs only after the save completes, so a failed save skips it and goes
            // straight to the error message.
            await Task.Run(() => _serviceManager.Restart());

            MessageBox.Show("Configuration saved and service restarted.", "Success",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Busy state is cleared whether the save and restart succeed or fail.
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Shuts down without saving, so unsaved edits are discarded.
        Application.Current.Shutdown();
    }
}
