using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using DalveDex.Desktop.Licensing;
using DalveDex.Licensing;

namespace DalveDex.Desktop.Views;

/// <summary>
/// The licence on this computer: its status, and activating, refreshing or deactivating it
/// through the licence service. The machine code and request page are for a licence issued
/// by hand.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        MachineCodeBox.Text = MachineCode;
        ShowState(AppLicense.Service.Check());
    }

    /// <summary>This computer's short code, as the licence request page asks for it.</summary>
    internal static string MachineCode => LicenseEntitlements.MachineCode(AppLicense.Service.MachineId);

    private void ShowState(LicenseState state)
    {
        StatusText.Text = state.IsUsable ? "Licensed" : "Not licensed";
        var lines = new List<string> { state.Message };
        if (state.Claims is { } claims)
        {
            lines.Add("Licensed to: " + claims.Customer);
            lines.Add("Plan: " + LicenseEntitlements.Effective(claims).TierName);
            lines.Add("Expires: " + claims.ExpiresAt.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture));
        }
        if (AppLicense.Service.ExpiryWarning is { } warning) lines.Add(warning);
        lines.Add("Licence server: " + AppLicense.Service.Connection);
        DetailsText.Text = string.Join(Environment.NewLine, lines.Where(l => l.Length > 0));
        RefreshButton.IsEnabled = DeactivateButton.IsEnabled = state.Claims is not null;
    }

    private void OnCopyMachineCode(object sender, RoutedEventArgs e) => Clipboard.SetText(MachineCodeBox.Text);

    private void OnRequestLicence(object sender, RoutedEventArgs e) =>
        MessageText.Text = StartupLicensing.OpenWebsite(
            LicenseEntitlements.RequestLicenseUrl(AppLicense.ProductVersion, MachineCode)) ?? string.Empty;

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        if (KeyBox.Text.Trim().Length == 0) { MessageText.Text = "Type or paste your licence key."; return; }
        await Run("Activating…", () => AppLicense.Service.ActivateAsync(KeyBox.Text, CancellationToken.None));
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) =>
        await Run("Refreshing…", () => AppLicense.Service.RefreshAsync(CancellationToken.None));

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remove the licence from this computer? It can then be activated on another one.",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await Run("Deactivating…", () => AppLicense.Service.DeactivateAsync(CancellationToken.None));
    }

    private void OnInstallFile(object sender, RoutedEventArgs e)
    {
        if (InstallFile(this) is { } state)
        {
            MessageText.Text = state.IsUsable ? "The licence was installed." : state.Message;
            ShowState(state);
        }
    }

    /// <summary>Installs a licence file issued for this machine; null when none was chosen or it could not be read.</summary>
    internal static LicenseState? InstallFile(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Install licence file",
            Filter = "Licence files (*.lic;*.txt)|*.lic;*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(owner) != true) return null;
        try
        {
            var state = AppLicense.Service.InstallToken(File.ReadAllText(dialog.FileName));
            AppLicense.Invalidate();
            return state;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, "The licence file could not be read.\n\n" + exception.Message, owner.Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>Runs one call to the licence service, showing its outcome; the window stays usable afterwards.</summary>
    private async Task Run(string busy, Func<Task<LicenseState>> call)
    {
        MessageText.Text = busy;
        IsEnabled = false;
        try
        {
            var state = await call();
            MessageText.Text = state.IsUsable ? "Done." : state.Message;
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            MessageText.Text = exception.Message;
        }
        finally
        {
            AppLicense.Invalidate();
            IsEnabled = true;
        }
        ShowState(AppLicense.Service.Check());
    }

    /// <summary>A refusal, an unreachable server, a stray reply or a store that cannot be written.</summary>
    internal static bool IsServiceFailure(Exception exception) => exception is LicensingException or HttpRequestException
        or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException or ArgumentException;
}
