using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using DalveDex.Infrastructure.Updates;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Offers a newer version found by the update check: Install now downloads the installer the
/// signed manifest names, checks it against the manifest, starts it and closes BRIDADEX; Later
/// stops the offer for this session.
/// </summary>
public partial class UpdatePromptDialog : Window
{
    private readonly UpdateManifest manifest;
    private readonly UpdateService service;

    public UpdatePromptDialog(UpdateManifest manifest, string currentVersion, UpdateService service)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(service);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.manifest = manifest;
        this.service = service;
        Heading.Text = "BRIDADEX " + manifest.Version + " is available.";
        Details.Text = "You have version " + currentVersion + "."
            + (manifest.ReleaseDate is { Length: > 0 } date ? " Released " + date + "." : string.Empty)
            + (manifest.Mandatory == true ? " This update is required." : string.Empty);
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        MessageText.Text = "Downloading the installer…";
        IsEnabled = false;
        var problem = await DownloadAndRunAsync(service, manifest);
        IsEnabled = true;
        if (problem is not null)
        {
            MessageText.Text = problem;
            return;
        }
        DialogResult = true;
    }

    private void OnLater(object sender, RoutedEventArgs e) => UpdateSessionState.IsDismissedThisSession = true;

    /// <summary>
    /// Downloads and starts the installer, then closes the main window so the installer can replace
    /// the program. Returns why it could not, or null once the installer is running.
    /// </summary>
    internal static async Task<string?> DownloadAndRunAsync(UpdateService service, UpdateManifest manifest)
    {
        string installer;
        try
        {
            installer = await service.DownloadAsync(manifest);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return "The update could not be downloaded: " + exception.Message;
        }
        try
        {
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return "The installer could not be started: " + exception.Message + " It was saved in " + service.DownloadDirectory + ".";
        }
        Application.Current?.Dispatcher.BeginInvoke(() => Application.Current.MainWindow?.Close());
        return null;
    }
}
