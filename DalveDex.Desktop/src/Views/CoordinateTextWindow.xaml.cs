using System.IO;
using System.Linq;
using System.Windows;
using DalveDex.CRS;
using DalveDex.Desktop.ViewModels;
using Microsoft.Win32;

namespace DalveDex.Desktop.Views;

public partial class CoordinateTextWindow : Window
{
    private readonly CoordinateTextViewModel viewModel;

    public string SourceName { get; private set; } = "Pasted coordinates";

    public CoordinateTextWindow(CoordinateTextViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        DataContext = viewModel;
        // KeepClosing has no binding of its own, so it is set here as the inverse of
        // TreatAsClosure to start the pair of radio buttons consistently.
        KeepClosing.IsChecked = !viewModel.TreatAsClosure;

        // Focus waits for Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => Input.Focus();
    }

    /// <summary>Pastes the Clipboard into the box — the paste path, same as typing.</summary>
    private void OnPasteClicked(object sender, RoutedEventArgs e)
    {
        // Non-text clipboard content leaves the current text untouched rather than clearing it.
        if (Clipboard.ContainsText())
        {
            viewModel.Text = Clipboard.GetText();
        }
    }

    /// <summary>A file is just another way to paste.</summary>
    private void OnOpenClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open coordinate text",
            Filter = "Coordinate text (*.txt;*.dat;*.log;*.csv;*.tsv;*.xyz)|*.txt;*.dat;*.log;*.csv;*.tsv;*.xyz|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // SourceName is updated only after the read succeeds, so a failed open keeps the
            // previous name.
            viewModel.Text = File.ReadAllText(dialog.FileName);
            SourceName = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read failures are shown in the error line instead of escaping the click handler;
            // other exceptions still propagate.
            viewModel.Error = $"The file could not be read: {exception.Message}";
        }
    }

    private void OnRemoveClicked(object sender, RoutedEventArgs e)
        => viewModel.Remove(Grid.SelectedItems.OfType<TextRowViewModel>());

    private void OnBrowseCrsClicked(object sender, RoutedEventArgs e)
    {
        // Only projected systems are offered here.
        var dialog = new CrsPickerWindow(viewModel.CoordinateSystem, true)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true && dialog.Result is { } crs)
        {
            // The choice goes through ChooseCrs by name rather than setting the combo text
            // directly.
            viewModel.ChooseCrs(crs.Name);
        }
    }

    /// <summary>A system picked from the list is taken through ChooseCrs.</summary>
    private void OnCrsSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CrsBox.SelectedItem is string name) viewModel.ChooseCrs(name);
    }

    /// <summary>A system typed into the box is taken when the box loses focus.</summary>
    private void OnCrsTyped(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(CrsBox.Text)) viewModel.ChooseCrs(CrsBox.Text.Trim());
    }

    private void OnImportClicked(object sender, RoutedEventArgs e)
    {
        // an edited cell only commits when focus leaves it (or Enter, which
        // moves focus) — take the value while it is still on screen
        Grid.CommitEdit();
        // The second CommitEdit commits the row after the first has committed the cell.
        Grid.CommitEdit();

        if (viewModel.TryBuild())
        {
            // Setting DialogResult closes the window; on a failed build it stays open with the
            // view model's error shown.
            DialogResult = true;
        }
    }
}
