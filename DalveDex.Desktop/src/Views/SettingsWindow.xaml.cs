/*
 * The code-behind for a settings window that fills its controls from the saved user settings and
 * theme choice, then writes each later change straight back to the settings file. Every save
 * handler loads the current settings, replaces only the fields its controls own with a record
 * copy, and saves the whole record, so earlier saves are kept. A shared loading flag is set while
 * the constructor fills the controls, and each handler returns early while it is set. Theme
 * choices go through the theme manager rather than the settings file, and the category list shows
 * one panel at a time.
 */
using System.Windows;
using System.Windows.Controls;
using DalveDex.Desktop.Themes;
using DalveDex.Infrastructure;
using DalveDex.Licensing;
namespace DalveDex.Desktop.Views;

/// <summary>
/// The Settings page: left category list (General, Appearance, Basemap,
/// Survey, Control, CAD, Cloud, Licensing, Updates), each category a panel
/// on the right. Every change is saved to the user settings straight away.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly ThemeManager themes;
    private readonly string settingsPath;

    /// <summary>
    /// True only while the constructor fills the controls. Setting IsChecked or Text there raises
    /// the same Checked and TextChanged events a user edit would, so without this flag the fill
    /// would write every value back to disk.
    /// </summary>
    private readonly bool loading;

    /// <summary>
    /// Initializes the Settings window and fills its controls from the
    /// current theme preference and the saved user settings. Change
    /// handlers are suppressed while the controls are being filled.
    /// </summary>
    public SettingsWindow(ThemeManager themes, string? settingsPath = null)
    {
        // Checked before InitializeComponent so a missing theme manager fails before any window
        // content is built.
        ArgumentNullException.ThrowIfNull(themes);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.themes = themes;
        // With no path given, the default application settings path is used, so callers normally
        // pass null.
        this.settingsPath = settingsPath
            ?? AppPaths.CreateDefault().Settings;

        loading = true;
        // Pre-set the radio + ancillary fields from the saved user
        // settings BEFORE the first paint, so the user's pick is
        // applied at the same time as the chrome.
        RadioButton initialRadio = themes.Preference switch
        {
            ThemePreference.Light => LightOption,
            ThemePreference.Dark => DarkOption,
            _ => SystemOption,
        };
        initialRadio.IsChecked = true;

        // Read once here for filling; each handler below reloads the file instead of reusing this
        // snapshot, so it can't overwrite values saved since the window opened.
        UserSettings userSettings = UserSettings.Load(this.settingsPath);
        // Invariant formatting gives plain digits, for example 15 becomes "15", which
        // SaveAutoSaveInterval can parse back.
        AutoSaveInterval.Text = userSettings.AutoSaveMinutes.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        ShowGridByDefaultOption.IsChecked = userSettings.ShowGridByDefault;
        ConfirmDiscardOption.IsChecked = userSettings.ConfirmDiscardChanges;

        DefaultPointPrefixBox.Text = userSettings.DefaultPointPrefix;
        AutoQleaderOption.IsChecked = userSettings.AutoQleaderCrowdedLabels;

        DefaultPegPrefixBox.Text = userSettings.DefaultPegPrefix;
        AutoKeyPlanOption.IsChecked = userSettings.AutoKeyPlanOnControlSurvey;

        DefaultExportNameOption.IsChecked = userSettings.DefaultExportToProjectName;
        OpenDxfOption.IsChecked = userSettings.OpenDxfAfterExport;
        UseNominalDxfTextOption.IsChecked = userSettings.UseNominalDxfTextHeight;

        GoogleMapsApiKeyBox.Text = userSettings.GoogleMapsApiKey;
        // Any stored name not listed, including an empty one, selects the Off option. These
        // strings must match the ones OnDefaultBasemapChosen writes.
        RadioButton basemap = userSettings.DefaultBasemap switch
        {
            "Satellite" => BasemapSatelliteOption,
            "Esri" => BasemapEsriOption,
            "OpenStreetMap" => BasemapOsmOption,
            "Roadmap" => BasemapRoadmapOption,
            "Nasa" => BasemapNasaOption,
            _ => BasemapOffOption,
        };
        basemap.IsChecked = true;

        AutoUpdateOption.IsChecked = userSettings.CheckForUpdatesAutomatically;
        InstalledVersionText.Text = $"Installed Version: {ProductInfo.Version}";

        {
            // The Licensing page: the current license state, and the key actions.
            LicensingSummaryText.Text =
                $"License Status: {Licensing.AppLicense.Service.Current.Status}"
                + (Licensing.AppLicense.Service.ExpiryWarning is string w ? $" ({w})" : string.Empty);
        }
// Cleared only after every control is filled, so from here on each handler saves.
loading = false;

        DescribeSystem();
    }

    private void OnCategorySelected(object sender, SelectionChangedEventArgs e)
    {
        // Fires once during InitializeComponent, before the panels exist.
        if (PanelAppearance is null)
        {
            return;
        }

        // Each panel is shown only when its own category item is selected, so one click hides the
        // old panel and shows the new one. If nothing is selected, all nine panels collapse.
        PanelGeneral.Visibility = CategoryGeneral.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelAppearance.Visibility = CategoryAppearance.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelBasemap.Visibility = CategoryBasemap.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelSurvey.Visibility = CategorySurvey.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelControl.Visibility = CategoryControl.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelCad.Visibility = CategoryCad.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelCloud.Visibility = CategoryCloud.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelLicensing.Visibility = CategoryLicensing.IsSelected ? Visibility.Visible : Visibility.Collapsed;
        PanelUpdates.Visibility = CategoryUpdates.IsSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAutoSaveSelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Only a picked list item whose content is a string is saved here; free-typed text is
        // handled on focus loss instead.
        if (AutoSaveInterval.SelectedItem is ComboBoxItem item
            && item.Content is string text)
        {
            SaveAutoSaveInterval(text);
        }
    }

    private void OnAutoSaveChanged(object sender,
        System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // The combo box is editable, so the text box can hold a free-typed
        // value. Save on focus-loss too so it isn't lost.
        SaveAutoSaveInterval(AutoSaveInterval.Text);
    }

    /// <summary>
    /// Both the selection and focus-loss paths end here, and the loading check here also covers the
    /// focus handler, which has none of its own.
    /// </summary>
    private void SaveAutoSaveInterval(string text)
    {
        // Accepts whole minutes from 0 to 1440. For example "30" saves 30, while "1500", "-5" or
        // "abc" return without saving and leave the stored value unchanged.
        if (loading
            || !int.TryParse(text, out int minutes)
            || minutes is < 0 or > 1440)
        {
            return;
        }

        UserSettings current = UserSettings.Load(settingsPath);
        (current with { AutoSaveMinutes = minutes }).Save(settingsPath);
    }

    private void OnBasemapApiKeyChanged(object sender, TextChangedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Runs on every keystroke, so the file is rewritten with the trimmed key each time the
        // text changes.
        UserSettings current = UserSettings.Load(settingsPath);
        (current with { GoogleMapsApiKey = GoogleMapsApiKeyBox.Text.Trim() })
            .Save(settingsPath);
    }

    private void OnDefaultBasemapChosen(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Any sender other than the five named options maps to "Off", the same fallback the
        // constructor uses when reading.
        string name = sender == BasemapSatelliteOption ? "Satellite"
            : sender == BasemapEsriOption ? "Esri"
            : sender == BasemapOsmOption ? "OpenStreetMap"
            : sender == BasemapRoadmapOption ? "Roadmap"
            : sender == BasemapNasaOption ? "Nasa"
            : "Off";
        UserSettings current = UserSettings.Load(settingsPath);
        (current with { DefaultBasemap = name }).Save(settingsPath);
    }

    private void OnThemeChosen(object sender, RoutedEventArgs e)
    {
        if (loading || themes is null)
        {
            return;
        }

        // Any sender other than the Light or Dark option becomes System.
        ThemePreference preference = sender == LightOption
            ? ThemePreference.Light
            : sender == DarkOption ? ThemePreference.Dark : ThemePreference.System;
        // The preference is stored through the theme manager with persist set, not through the
        // settings record.
        themes.ApplyPreference(preference, persist: true);
        // Refreshed here as well as in the constructor so the note matches the current Windows
        // mode after a theme change.
        DescribeSystem();
    }

    private void OnGeneralSettingToggled(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Both General checkboxes are written from their current state whichever one raised the
        // event, so one handler serves both.
        UserSettings current = UserSettings.Load(settingsPath);
        (current with
        {
            ShowGridByDefault = ShowGridByDefaultOption.IsChecked == true,
            ConfirmDiscardChanges = ConfirmDiscardOption.IsChecked == true,
        }).Save(settingsPath);
    }

    private void OnSurveySettingToggled(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Only the crowded-label option is written here; the point prefix has its own text handler
        // below.
        UserSettings current = UserSettings.Load(settingsPath);
        (current with { AutoQleaderCrowdedLabels = AutoQleaderOption.IsChecked == true })
            .Save(settingsPath);
    }

    private void OnSurveyTextSettingChanged(object sender, TextChangedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // The prefix is trimmed before saving, so "  P " is stored as "P".
        UserSettings current = UserSettings.Load(settingsPath);
        (current with { DefaultPointPrefix = DefaultPointPrefixBox.Text.Trim() })
            .Save(settingsPath);
    }

    private void OnControlSettingToggled(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        UserSettings current = UserSettings.Load(settingsPath);
        (current with { AutoKeyPlanOnControlSurvey = AutoKeyPlanOption.IsChecked == true })
            .Save(settingsPath);
    }

    private void OnControlTextSettingChanged(object sender, TextChangedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // Saved trimmed on every keystroke, as with the point prefix.
        UserSettings current = UserSettings.Load(settingsPath);
        (current with { DefaultPegPrefix = DefaultPegPrefixBox.Text.Trim() })
            .Save(settingsPath);
    }

    private void OnCadSettingToggled(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        // All three CAD checkboxes are written together from their current state, whichever one
        // changed.
        UserSettings current = UserSettings.Load(settingsPath);
        (current with
        {
            DefaultExportToProjectName = DefaultExportNameOption.IsChecked == true,
            OpenDxfAfterExport = OpenDxfOption.IsChecked == true,
            UseNominalDxfTextHeight = UseNominalDxfTextOption.IsChecked == true,
        }).Save(settingsPath);
    }

    private void OnAutoUpdateToggled(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        UserSettings current = UserSettings.Load(settingsPath);
        (current with { CheckForUpdatesAutomatically = AutoUpdateOption.IsChecked == true })
            .Save(settingsPath);
    }

    private void OnCheckUpdatesClicked(object sender, RoutedEventArgs e)
    {
        // Modal, owned by this window, so it stays in front until closed.
        new UpdateWindow { Owner = this }.ShowDialog();
    }

    private void OnOpenCloudClicked(object sender, RoutedEventArgs e)
    {
        // The Cloud window opens only when the license check for the Cloud feature passes;
        // otherwise nothing happens.
        if (!Licensing.AppLicense.Require(LicensedFeature.Cloud, this))
        {
            return;
        }

        // The first delegate always returns true and the second ignores its argument.
        var cloud = new CloudWindow(() => true, _ => { }) { Owner = this };
        cloud.ShowDialog();
    }

    private void OnOpenLicenseClicked(object sender, RoutedEventArgs e)
    {
        var license = new LicenseWindow { Owner = this };
        license.ShowDialog();
    }

    private void DescribeSystem()
    {
        // Returns without change when the note control is absent, so both callers can call it
        // freely.
        if (SystemNote is null)
        {
            return;
        }

        // The text shows the Windows light or dark mode at the moment of the call, not the app's
        // chosen theme.
        string windowsMode = ThemeManager.WindowsUsesLightTheme() ? "light" : "dark";
        SystemNote.Text =
            $"Windows is currently set to {windowsMode} mode. BRIDADEX follows it, "
            + "including while running, when this option is chosen.";
    }
}
