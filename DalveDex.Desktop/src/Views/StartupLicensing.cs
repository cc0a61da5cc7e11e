using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DalveDex.Desktop.Licensing;
using DalveDex.Desktop.Views;
using DalveDex.Licensing;
using MessageBox = System.Windows.MessageBox;

namespace DalveDex.Desktop.Views;

/// <summary>
/// The licence gate shown before the application window appears. A current licence passes straight
/// through; during the last 30 days a reminder is shown once for that launch; with no valid licence
/// the user must activate one. Dismissing the activation window stops the application from starting.
/// </summary>
internal static class StartupLicensing
{
    /// <summary>Page opened by the renewal button.</summary>
    internal static Uri RenewalPage { get; } = new("https://renewals.example/licensing");

    /// <summary>Runs the gate. Returns false when the application must not start.</summary>
    internal static bool Show()
    {
        var state = AppLicense.Service.Check();

        // No usable licence: require activation before the application continues.
        if (!state.IsUsable)
        {
            var window = new LicenseRequiredWindow(state);
            if (window.ShowDialog() != true)
                return false;

            state = AppLicense.Service.Check(); // re-check picks up the newly installed licence
        }

        // Inside the last 30 days: remind once for this launch, then continue regardless.
        if (state.IsUsable && state.Claims is { } claims)
        {
            // Any usable licence gets the reminder; past expiry there is no time left to show.
            var remaining = AppLicense.Service.TimeUntilExpiry(claims);
            // The reminder only informs: whatever happens in the dialog, Show still returns true
            // below.
            if (ShouldRemind(remaining))
                ShowReminder(claims, remaining);
        }

        return true;
    }

    /// <summary>Remind when less than 30 days remain and the licence has not yet expired.</summary>
    internal static bool ShouldRemind(TimeSpan remaining) =>
        remaining > TimeSpan.Zero && remaining < TimeSpan.FromDays(30);

    /// <summary>
    /// Opens the default browser on the address. Returns null on success, otherwise text to show
    /// in place of a dialog that could not open.
    /// </summary>
    internal static string? OpenWebsite(Uri address)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it
            // the address is started as a program and fails.
            var startInfo = new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true };
            // The returned process may be null when an existing browser handles the request, hence
            // the null-conditional dispose.
            Process.Start(startInfo)?.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return "The browser could not open. Visit " + address.AbsoluteUri;
        }
    }

    private static void ShowReminder(LicenseClaims claims, TimeSpan remaining)
    {
        var window = new Window
        {
            Title = "BRIDADEX Licence Reminder",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        WindowPlacement.Attach(window, "StartupLicensing");
        window.SetResourceReference(Control.BackgroundProperty, "Brush.Surface");
        window.SetResourceReference(Control.ForegroundProperty, "Brush.Text");

        var effective = LicenseEntitlements.Effective(claims);
        var product = effective.Basis == EntitlementBasis.LegacyOrSimpleTier
            ? "BRIDADEX " + effective.TierName
            : "BRIDADEX";
        // Under one day shows as text rather than "0 days"; otherwise whole days are truncated, so
        // 29.9 days reads "29 days remaining".
        var timeRemaining = remaining.TotalDays < 1
            ? "Less than 1 day"
            : string.Format(CultureInfo.CurrentCulture, "{0} {1} remaining",
                remaining.Days, remaining.Days == 1 ? "day" : "days");
        // ExpiresAt is converted to local time first, so the shown date can differ by a day from
        // the stored one near midnight.
        var expiryDate = claims.ExpiresAt.ToLocalTime()
            .ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Your " + product + " licence is due to expire.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = timeRemaining,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 4),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Licence expiry date: " + expiryDate,
            TextWrapping = TextWrapping.Wrap,
        });
        var note = new TextBlock
        {
            Text = "Please renew before your licence expires to avoid interruption.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12),
        };
        panel.Children.Add(note);

        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var renewButton = new Button
        {
            Content = "Renew Licence",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
        };
        renewButton.Click += (_, _) =>
        {
            // A failure to open the browser replaces the note text in place, so the reminder stays
            // open instead of showing a second dialog.
            if (OpenWebsite(RenewalPage) is { } problem)
                note.Text = problem;
        };
        // IsCancel lets Escape close the window, and IsDefault lets Enter close it, through the
        // same path as OK.
        var okButton = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 64 };
        okButton.Click += (_, _) => window.Close();
        buttons.Children.Add(renewButton);
        buttons.Children.Add(okButton);
        panel.Children.Add(buttons);

        // The scroll viewer keeps the buttons reachable when larger text makes the content taller
        // than the screen.
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.ShowDialog();
    }
}
