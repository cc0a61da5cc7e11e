using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalveDex.Desktop.Reports;

namespace DalveDex.Desktop.Views;

/// <summary>Picks one parcel, or several, out of the parcels a source offers.</summary>
public partial class ParcelPickerWindow : Window
{
    public ParcelPickerWindow(string source, IReadOnlyList<ParcelChoice> choices, bool multiple)
    {
        ArgumentNullException.ThrowIfNull(choices);
        InitializeComponent();
        WindowPlacement.Attach(this);
        Title = "Choose parcels — " + source;
        Prompt.Text = multiple
            ? $"Parcels found in {source}. Select one or more (Ctrl+click)."
            : $"Parcels found in {source}. Select one.";
        Choices.SelectionMode = multiple ? SelectionMode.Extended : SelectionMode.Single;
        Choices.ItemsSource = choices;
        if (choices.Count > 0) Choices.SelectedIndex = 0;
    }

    /// <summary>The parcels chosen, in list order; empty until Use is clicked.</summary>
    public IReadOnlyList<ParcelChoice> Chosen { get; private set; } = Array.Empty<ParcelChoice>();

    private void OnUseClicked(object sender, RoutedEventArgs e)
    {
        // Nothing selected keeps the window open.
        var selected = Choices.Items.OfType<ParcelChoice>().Where(Choices.SelectedItems.Contains).ToList();
        if (selected.Count == 0) return;
        Chosen = selected;
        DialogResult = true;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e) => OnUseClicked(sender, e);
}
