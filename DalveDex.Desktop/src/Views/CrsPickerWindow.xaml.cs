using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalveDex.CRS;

namespace DalveDex.Desktop.Views;

public partial class CrsPickerWindow : Window
{
    private readonly bool projectedOnly;
    private readonly bool browseOnly;

    public CrsPickerWindow(string? current, bool projectedOnly)
        : this(current, projectedOnly, browseOnly: false)
    {
    }

    internal CrsPickerWindow(string? current, bool projectedOnly = false, bool browseOnly = false)
    {
        // browseOnly is stored before InitializeComponent so handlers raised during load already
        // see it.
        this.browseOnly = browseOnly;
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.projectedOnly = projectedOnly;

        if (browseOnly)
        {
            SelectButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Close";
        }

        // The full list is loaded before the current CRS is looked up, so it can be found among
        // the items.
        Refresh(null);

        var crs = CrsRegistry.Default.Find(current);
        if (crs is not null)
        {
            // Matched by Code rather than by reference, because the registry's instance may not be
            // the one in the list.
            Results.SelectedItem = Results.Items.Cast<CoordinateReferenceSystem>()
                .FirstOrDefault(s => s.Code == crs.Code);
            // The current CRS may be missing from the list (a geographic one when only projected
            // systems are listed); then nothing is selected and there is nothing to scroll to.
            if (Results.SelectedItem is { } selected)
            {
                Results.ScrollIntoView(selected);
            }
        }

        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>The CRS the user selected, or null if cancelled.</summary>
    public CoordinateReferenceSystem? Result { get; private set; }

    /// <summary>WGS 84, its UTM zones 31N-33N and Minna — Nigerian work should not have to hunt for these.</summary>
    private static bool IsNigerian(CoordinateReferenceSystem system)
        => system.Datum.Name == "Minna"
           || system.Code is "EPSG:4326" or "EPSG:32631" or "EPSG:32632" or "EPSG:32633";

    /// <summary>
    /// OrderByDescending is stable, so each group keeps the registry's search order with the local
    /// systems on top.
    /// </summary>
    private void Refresh(string? text)
    {
        // Nigerian CRSs first, then everything else
        Results.ItemsSource = CrsRegistry.Default.Search(text, projectedOnly)
            .OrderByDescending(IsNigerian)
            .ToList();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Refresh(SearchBox.Text);

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var crs = Results.SelectedItem as CoordinateReferenceSystem;
        SelectButton.IsEnabled = crs is not null;
        Details.Text = crs is null
            ? string.Empty
            : $"{crs.Name} — {crs.Code}. Datum {crs.Datum.Name} ({crs.Datum.Ellipsoid.Name}), units {crs.Units}. {crs.AreaOfUse}";
    }

    /// <summary>
    /// In browse mode double-click does nothing, since there is no selection to return.
    /// </summary>
    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!browseOnly && Results.SelectedItem is not null)
        {
            OnSelectClicked(sender, e);
        }
    }

    private void OnSelectClicked(object sender, RoutedEventArgs e)
    {
        // Result is set even when nothing is selected, leaving it null and the dialog open.
        Result = Results.SelectedItem as CoordinateReferenceSystem;
        if (Result is not null)
        {
            DialogResult = true;
        }
    }
}
