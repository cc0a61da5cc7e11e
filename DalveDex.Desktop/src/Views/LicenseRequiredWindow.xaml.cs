using System.Windows;
using DalveDex.Desktop.Licensing;
using DalveDex.Licensing;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Shown when a licence is missing: at start-up without a usable licence, or when a feature is not
/// allowed. The licence can be activated or installed here; the window closes with
/// <c>DialogResult = true</c> only once the licence service itself then allows what was asked.
/// </summary>
public partial class LicenseRequiredWindow : Window
{
    private readonly Func<LicenseState, bool> satisfied;

    /// <summary>The start-up gate: a usable licence is needed before the application opens.</summary>
    public LicenseRequiredWindow(LicenseState state)
        : this("A licence is required to use BRIDADEX on this computer.", state.Message, s => s.IsUsable)
    {
        CloseButton.Content = "Exit";
    }

    /// <summary>One feature: the licence must allow it.</summary>
    public LicenseRequiredWindow(LicensedFeature feature)
        : this(LicenseEntitlements.Describe(feature) + " needs a licence.", LicenseGate.Denial(feature),
            _ => LicenseGate.Allows(feature))
    {
    }

    private LicenseRequiredWindow(string heading, string reason, Func<LicenseState, bool> satisfied)
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.satisfied = satisfied;
        Heading.Text = heading;
        Reason.Text = reason;
        MachineCodeBox.Text = LicenseWindow.MachineCode;
        Loaded += (_, _) => KeyBox.Focus();
    }

    private void OnRequestLicence(object sender, RoutedEventArgs e) =>
        MessageText.Text = StartupLicensing.OpenWebsite(
            LicenseEntitlements.RequestLicenseUrl(AppLicense.ProductVersion, LicenseWindow.MachineCode)) ?? string.Empty;

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        if (KeyBox.Text.Trim().Length == 0) { MessageText.Text = "Type or paste your licence key."; return; }
        MessageText.Text = "Activating…";
        IsEnabled = false;
        try
        {
            Accept(await AppLicense.Service.ActivateAsync(KeyBox.Text, CancellationToken.None));
        }
        catch (Exception exception) when (LicenseWindow.IsServiceFailure(exception))
        {
            MessageText.Text = exception.Message;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void OnInstallFile(object sender, RoutedEventArgs e)
    {
        if (LicenseWindow.InstallFile(this) is { } state) Accept(state);
    }

    /// <summary>Closes as accepted only when the freshly read licence allows what this window was opened for.</summary>
    private void Accept(LicenseState installed)
    {
        AppLicense.Invalidate();
        if (installed.IsUsable && satisfied(AppLicense.Service.Check()))
        {
            DialogResult = true;
            return;
        }
        MessageText.Text = installed.IsUsable
            ? "The licence was installed, but it does not include this feature."
            : installed.Message;
    }
}
