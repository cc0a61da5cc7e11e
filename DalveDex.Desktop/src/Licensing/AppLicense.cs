using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using DalveDex.Core;

namespace DalveDex.Desktop.Licensing;

using DalveDex.Desktop.Views;
using DalveDex.Licensing;
using System.Windows;

/// <summary>
/// Wiring between the desktop and the licence system. The view models gate their
/// commands through <see cref="LicenseGate"/>, which this configures with
/// <see cref="CurrentState"/>.
/// </summary>
internal static class AppLicense
{
    /// <summary>Set by the test suite to receive denials without showing a window.</summary>
    internal static Action<string>? NotificationOverride { get; set; }

    private static LicenseService? service;
    private static LicenseState cached = LicenseState.None;
    private static DateTimeOffset cachedAt = DateTimeOffset.MinValue;
    static AppLicense()
    {
        // The gate is wired in the static constructor, so the first touch of this class configures
        // LicenseGate before any command asks it.
        Activator = new HttpLicenseActivator(LicensingConfiguration.Server(), null, ProductVersion.ToString(3));
        LicenseGate.Use(CurrentState);
        // Any change in the service clears the cache, so the next read goes back to the store
        // rather than waiting out the five seconds.
        Service.Changed += (_, _) => Invalidate();
    }

    /// <summary>The cached read backed by the gate every disabled command checks.</summary>
    public static LicenseState CurrentState()
    {
        // Reads and invalidation share this lock, so a check that is in progress cannot overwrite
        // an invalidation that arrives during it.
        lock (typeof(AppLicense))
        {
            // Results are cached for five seconds, so command-state polling does not reread the
            // store on every query.
            if (DateTimeOffset.UtcNow - cachedAt > TimeSpan.FromSeconds(5))
            {
                cached = Service.Check();
                cachedAt = DateTimeOffset.UtcNow;
            }

            return cached;
        }
    }

    /// <summary>Re-reads the store. Every path that changes the answer calls this.</summary>
    public static void Invalidate()
    {
        lock (typeof(AppLicense))
        {
            // MinValue makes the next CurrentState call older than any window and forces a fresh
            // check.
            cachedAt = DateTimeOffset.MinValue;
        }
    }

    public static HttpLicenseActivator Activator { get; }

    public static LicenseService Service
    {
        get
        {
            // Created lazily without a lock; concurrent first calls could each build a service
            // before one is kept.
            if (service is null)
            {
                // An empty or unset variable passes null, leaving the store to its own default
                // folder.
                var folder = Environment.GetEnvironmentVariable("BRIDADEX_LICENSE_FOLDER");
                service = new LicenseService(
                    new FileLicenseStore(string.IsNullOrEmpty(folder) ? null : folder),
                    new LicenseValidator(LicensingConfiguration.PublicKeys(), null),
                    Activator,
                    new MachineIdentityService(),
                    ProductVersion,
                    null);
            }

            return service;
        }
    }

    /// <summary>Set by the test suite to decide every check; modal dialogs are not drivable headlessly.</summary>
    internal static bool? TestEntitlement { get; set; }

    /// <summary>The running build's version.</summary>
    public static Version ProductVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Reads the store at start and, when there are claims and a server to ask,
    /// refreshes them in the background.
    /// </summary>
    public static void Start()
    {
        var state = Service.Check();

        // Private builds skip the background refresh.
        if (BuildChannel.IsPrivate)
        {
            return;
        }

        // No claims means nothing to refresh, and no server means nowhere to ask.
        if (state.Claims != null && LicensingConfiguration.Server() != null)
        {
            // Fire and forget: start-up does not wait, and only the listed network and storage
            // failures are swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Service.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is LicensingException or HttpRequestException
                    or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
                {
                    // Offline, a fresh install with no seat, or a stray response is not a failure to surface.
                }
            });
        }
    }

    /// <summary>Gate for exporting: asks for the Export feature through <see cref="Require"/>.</summary>
    public static bool AllowExport(Window? owner)
        => Require(LicensedFeature.Export, owner);

    /// <summary>
    /// Asks for one capability, showing the activation window when it is missing, and
    /// returns whether the feature is then allowed, so a caller writes
    /// <c>if (!AllowExport(w)) return;</c> then performs the work.
    /// <see cref="NotificationOverride"/> and <see cref="TestEntitlement"/> cover the
    /// headless suite, where a modal dialog cannot run.
    /// </summary>
    public static bool Require(LicensedFeature feature, Window? owner)
    {
        // The test override decides before any gate or window is involved.
        if (TestEntitlement is { } test)
        {
            return test;
        }

        if (LicenseGate.Allows(feature))
        {
            return true;
        }

        var state = LicenseGate.State;

        // A feature the tier excludes cannot be unlocked by activating, so it is only explained.
        if (LicenseEntitlements.IsExcludedByTier(feature, state))
        {
            Explain(feature, owner);
            return false;
        }

        if (NotificationOverride is not { } report)
        {
            new LicenseRequiredWindow(feature) { Owner = owner }.ShowDialog();
            // Cleared after the dialog, since activation inside it may have changed the licence
            // and the cached answer would be stale.
            Invalidate();
            return LicenseGate.Allows(feature);
        }

        report(LicenseGate.Denial(feature));
        return false;
    }

    /// <summary>
    /// Surfaces a denial to a caller that has no meaningful outcome for the window, such
    /// as a menu click, where a return value cannot be acted on.
    /// </summary>
    public static void Explain(LicensedFeature feature, Window? owner)
    {
        var message = LicenseGate.Denial(feature);
        if (NotificationOverride is { } report)
        {
            report(message);
            return;
        }

        // With an entitlement override but no notification sink, nothing is shown, because a modal
        // box would block the headless suite.
        if (TestEntitlement is not null)
        {
            return;
        }

        const string caption = "Not included in your licence";
        // An owner that is not loaded cannot parent a message box, so the box is shown unowned
        // instead.
        if (owner is { IsLoaded: true })
        {
            _ = MessageBox.Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            _ = MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Whether the feature is allowed, honouring the test override.</summary>
    public static bool Allows(LicensedFeature feature)
        => TestEntitlement ?? LicenseGate.Allows(feature);
}
