using System.Windows;
using DalveDex.Infrastructure.Updates;

namespace DalveDex.Desktop.Views;

/// <summary>Asks the update server for a newer version and installs it on request.</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateService service = new();
    private UpdateManifest? available;

    public UpdateWindow()
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        // The first check runs as the window loads, so no click is needed to see a result.
        Loaded += async (_, _) => await CheckAsync();
        // Disposing on Closed covers every way out, including the Close after a successful
        // install.
        Closed += (_, _) => service.Dispose();
    }

    private async void OnCheck(object sender, RoutedEventArgs e) => await CheckAsync();

    private async Task CheckAsync()
    {
        StatusText.Text = "Checking for updates…";
        Details.Text = "You have version " + ProductInfo.Version + ".";
        // Both buttons stay off during a check, so neither a second check nor an install of an
        // out-of-date result can start.
        CheckButton.IsEnabled = InstallButton.IsEnabled = false;
        var result = await service.CheckForUpdatesAsync(ProductInfo.Version);
        // Any status other than UpdateAvailable clears a manifest kept from an earlier check, and
        // that keeps Install disabled.
        available = result.Status == UpdateStatus.UpdateAvailable ? result.Manifest : null;
        StatusText.Text = result.Status switch
        {
            UpdateStatus.UpdateAvailable => "Version " + result.LatestVersion + " is available.",
            UpdateStatus.UpToDate => "BRIDADEX is up to date.",
            UpdateStatus.Offline => "The update server cannot be reached. Check the network connection.",
            _ => "The update information could not be read or is not signed by BRIDADEX, so it was not used.",
        };
        CheckButton.IsEnabled = true;
        InstallButton.IsEnabled = available is not null;
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (available is null) return;
        Details.Text = "Downloading the installer…";
        IsEnabled = false;
        var problem = await UpdatePromptDialog.DownloadAndRunAsync(service, available);
        IsEnabled = true;
        // This window closes itself. The main window's close has already been queued by
        // DownloadAndRunAsync.
        if (problem is null) Close();
        else Details.Text = problem;
    }
}
