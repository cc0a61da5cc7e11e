/*
 * Every cloud action goes through Run, which disables the window, mirrors AppCloud.Message while
 * the call runs, turns CloudException and IOException into text, and redraws the account and link
 * panel afterwards. Actions that change what is in the cloud then call RefreshAsync to reload
 * usage and the project list. Upload, sync and restore call ensureSaved before any network call
 * and stop when it returns false. A restore that touches the open project's linked cloud project
 * is followed by a sync of the open file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalveDex.Cloud;
using DalveDex.Desktop.Cloud;

namespace DalveDex.Desktop.Views;

/// <summary>
/// BRIDADEX Cloud: sign in or out, send the open project, synchronise it, and download or restore
/// a project or one of its versions. Anything that sends or replaces the open project first asks
/// the shell to save it through <c>ensureSaved</c>; a downloaded project is opened through
/// <c>open</c>.
/// </summary>
public partial class CloudWindow : Window
{
    /// <summary>
    /// The shell supplies this check, which saves the open project and returns false to cancel the
    /// action.
    /// </summary>
    private readonly Func<bool> ensureSaved;
    /// <summary>
    /// The shell supplies this action, which is given the path of a newly downloaded project to
    /// open.
    /// </summary>
    private readonly Action<string> open;

    public CloudWindow(Func<bool> ensureSaved, Action<string> open)
    {
        ArgumentNullException.ThrowIfNull(ensureSaved);
        ArgumentNullException.ThrowIfNull(open);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.ensureSaved = ensureSaved;
        this.open = open;
        ShowAccount();
        MessageText.Text = AppCloud.Message;
        // The first refresh waits for Loaded, so the window is shown before the cloud is queried.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// The machine name is sent as the device on sign-in, registration and restore.
    /// </summary>
    private static string Device => Environment.MachineName;

    private CloudProject? SelectedProject => Projects.SelectedItem as CloudProject;

    private void ShowAccount()
    {
        var account = AppCloud.Account;
        AccountText.Text = account is null ? "Not signed in" : "Signed in as " + account.Name + " (" + account.Email + ")";
        SignInPanel.Visibility = account is null ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = account is null ? Visibility.Collapsed : Visibility.Visible;
        // The open project's path is looked up in the stored links to decide between the unlinked
        // and linked states.
        var path = AppCloud.OpenProject();
        var link = path is null ? null : AppCloud.State.LinkFor(path);
        OpenProjectText.Text = path is null ? "No saved project is open."
            : link is null ? Path.GetFileName(path) + " is not in the cloud yet."
            : Path.GetFileName(path) + " is linked to \"" + link.ProjectName + "\" (version " + link.BaseVersion + ").";
        // Upload is offered only for an unlinked project and Sync only for a linked one. With no
        // project open, Upload stays enabled but OnUpload returns without a path.
        UploadButton.IsEnabled = link is null;
        SyncButton.IsEnabled = link is not null;
    }

    /// <summary>
    /// Runs one cloud call with the window disabled, showing the messages it writes, or a refusal or
    /// an offline service, as text.
    /// </summary>
    private async Task Run(Func<Task> call)
    {
        // Disabling the whole window stops a second call starting while one is awaited.
        IsEnabled = false;
        // The handler copies each message AppCloud writes during the call into the window, and the
        // finally block removes it so it does not outlive the call.
        EventHandler written = (_, _) => MessageText.Text = AppCloud.Message;
        AppCloud.Changed += written;
        try
        {
            await call();
        }
        catch (CloudException exception)
        {
            // A CloudException becomes the shown message and the window stays open. Exception
            // types other than the two caught here propagate.
            MessageText.Text = exception.Message;
        }
        catch (IOException exception)
        {
            MessageText.Text = "The project file could not be read or written: " + exception.Message;
        }
        finally
        {
            AppCloud.Changed -= written;
            IsEnabled = true;
            ShowAccount();
        }
    }

    private async Task RefreshAsync()
    {
        // When signed out nothing is fetched, and the list keeps whatever it last showed.
        if (AppCloud.Account is null) return;
        await Run(async () =>
        {
            var usage = await AppCloud.Client.UsageAsync(CancellationToken.None);
            // Bytes are divided by 1048576 to give megabytes: 5,242,880 used bytes show as 5.0 MB.
            // The quota is shown without decimals.
            UsageText.Text = $"{usage.Projects} projects, {usage.UsedBytes / 1048576.0:F1} MB of {usage.QuotaBytes / 1048576.0:F0} MB used.";
            Projects.ItemsSource = await AppCloud.Client.ProjectsAsync(CancellationToken.None);
        });
    }

    private async void OnSignIn(object sender, RoutedEventArgs e) => await SignIn(register: false);

    private async void OnRegister(object sender, RoutedEventArgs e) => await SignIn(register: true);

    private async Task SignIn(bool register)
    {
        var email = EmailBox.Text.Trim();
        // A name is required only when registering. The email is trimmed but the password is used
        // as typed.
        if (email.Length == 0 || PasswordBox.Password.Length == 0 || (register && NameBox.Text.Trim().Length == 0))
        {
            MessageText.Text = register ? "Type your name, email and a password." : "Type your email and password.";
            return;
        }
        await Run(async () =>
        {
            var account = register
                ? await AppCloud.Client.RegisterAsync(email, NameBox.Text.Trim(), PasswordBox.Password, Device, CancellationToken.None)
                : await AppCloud.Client.SignInAsync(email, PasswordBox.Password, Device, CancellationToken.None);
            // The password box is cleared only after a successful call, because a failure jumps
            // past these lines.
            PasswordBox.Clear();
            AppCloud.SignedIn(account);
        });
        // This refresh also runs after a failed sign-in, and returns at once because no account is
        // set.
        await RefreshAsync();
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        await Run(AppCloud.SignOutAsync);
        // The lists and usage are cleared even when signing out reported an error.
        Projects.ItemsSource = null;
        Versions.ItemsSource = null;
        UsageText.Text = string.Empty;
    }

    private async void OnUpload(object sender, RoutedEventArgs e)
    {
        // A cancelled save, or a project with no file path, leaves the cloud untouched.
        if (!ensureSaved() || AppCloud.OpenProject() is not { } path) return;
        await Run(async () =>
        {
            // The new cloud project takes the file's name without its extension.
            var result = await AppCloud.Sync.UploadNewAsync(path, Path.GetFileNameWithoutExtension(path), CancellationToken.None);
            AppCloud.Set(CloudStatus.Synced, result.Message);
        });
        await RefreshAsync();
    }

    private async void OnSync(object sender, RoutedEventArgs e)
    {
        if (!ensureSaved()) return;
        await Run(() => AppCloud.SyncOpenAsync(quiet: false));
        await RefreshAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void OnProjectSelected(object sender, SelectionChangedEventArgs e)
    {
        // Old versions are cleared before loading, so a failed load leaves the list empty.
        // Download needs a project with at least one version.
        Versions.ItemsSource = null;
        DownloadButton.IsEnabled = SelectedProject is { HeadVersion: > 0 };
        if (SelectedProject is not { } project) return;
        await Run(async () => Versions.ItemsSource = await AppCloud.Client.VersionsAsync(project.Id, CancellationToken.None));
    }

    private void OnVersionSelected(object sender, SelectionChangedEventArgs e) =>
        RestoreButton.IsEnabled = DownloadVersionButton.IsEnabled = Versions.SelectedItem is CloudVersion;

    private async void OnDownload(object sender, RoutedEventArgs e) => await Download(version: null);

    private async void OnDownloadVersion(object sender, RoutedEventArgs e) =>
        await Download((Versions.SelectedItem as CloudVersion)?.Version);

    /// <summary>Saves the project (or one version of it) into a chosen folder; the newest version is opened.</summary>
    private async Task Download(int? version)
    {
        if (SelectedProject is not { } project) return;
        var folder = new Microsoft.Win32.OpenFolderDialog { Title = "Save the cloud project in" };
        if (folder.ShowDialog(this) != true) return;
        // This stays null when the download fails, so nothing is opened.
        string? saved = null;
        await Run(async () =>
        {
            saved = await AppCloud.Sync.DownloadNewAsync(project, folder.FolderName, version, CancellationToken.None);
            MessageText.Text = "Saved " + saved + ".";
        });
        // Only a download of the newest version is opened. A specific version is just saved to the
        // folder.
        if (saved is not null && version is null)
        {
            open(saved);
            ShowAccount();
        }
    }

    /// <summary>Makes an old version the newest in the cloud; the open copy then takes it through the usual sync.</summary>
    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        // The confirmation comes before ensureSaved, so declining never triggers a save.
        if (SelectedProject is not { } project || Versions.SelectedItem is not CloudVersion chosen) return;
        if (MessageBox.Show(this, $"Make version {chosen.Version} of \"{project.Name}\" the newest version in the cloud? "
                + "The versions after it are kept.", Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        if (!ensureSaved()) return;
        await Run(async () =>
        {
            var restored = await AppCloud.Client.RestoreAsync(project.Id, chosen.Version, Device, CancellationToken.None);
            MessageText.Text = $"Version {chosen.Version} is now version {restored} in the cloud.";
            // The open file is synced only when it is linked to the restored project, so it takes
            // the restored version as its newest.
            if (AppCloud.OpenProject() is { } path && AppCloud.State.LinkFor(path)?.ProjectId == project.Id)
                await AppCloud.SyncOpenAsync(quiet: false);
        });
        await RefreshAsync();
    }
}
