using System.IO;
using System.Windows;
using DalveDex.Desktop.Controls;
using DalveDex.Desktop.ViewModels;
using DalveDex.Export.Templates;
using DalveDex.Layout;
using DalveDex.Layout.Templates;
using Microsoft.Win32;

namespace DalveDex.Desktop.Views;

/// <summary>
/// One template in the management list, with the dressing the cards show: what it
/// is called, and whether it is the one a new project starts from.
/// </summary>
public sealed record TemplateItem(SheetTemplate Template, bool IsDefault, System.Windows.Media.Imaging.BitmapSource Thumbnail)
{
    /// <summary>The name, with the default marked.</summary>
    public string Title => (IsDefault ? "★ " : string.Empty) + Template.Name;

    /// <summary>The paper and orientation.</summary>
    public string Paper => $"{Template.PaperName} {Template.Orientation.ToString().ToLowerInvariant()}";
}

/// <summary>
/// Managing the user's own survey plan templates.
///
/// A surveyor needs to be able to see exactly what is there, rename a template to
/// their practice's house style, copy one, pin one as the template a new project
/// starts from, and get the file off site — and every one of those is a one-line
/// action, not a modal.
/// </summary>
public partial class TemplateManagerWindow : Window
{
    private readonly SheetTemplateLibrary library;

    /// <summary>The sentinel the paper list offers to stop picking a named size.</summary>
    private const string CustomPaper = "Custom…";

    /// <summary>
    /// The library must already exist; the window reads its folder, list and default id from the
    /// first line on.
    /// </summary>
    public TemplateManagerWindow(SheetTemplateLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        InitializeComponent();
        WindowPlacement.Attach(this);
        // Assigned after InitializeComponent, and nothing before it touches the library, so no
        // handler can run against a null field.
        this.library = library;

        FolderText.Text = "Kept in " + library.Folder;
        // Offered names go first and the custom sentinel last, so the sentinel never hides a real
        // paper name.
        NewPaper.ItemsSource = PaperSize.Offered.Select(p => p.Name).Append(CustomPaper).ToList();
        // Selecting by string only works if "A3" is among the offered names; otherwise nothing is
        // selected and the New handler falls back to A3.
        NewPaper.SelectedItem = "A3";
        NewOrientation.ItemsSource = new[] { PageOrientation.Portrait, PageOrientation.Landscape };
        NewOrientation.SelectedIndex = 0;
        NewLayout.ItemsSource = new[] { "Blank Template", "Standard Survey Plan", "Custom Template" };
        NewLayout.SelectedIndex = 0;

        Reload();
    }

    /// <summary>The template of the highlighted card, if any.</summary>
    private SheetTemplate? Selected => (List.SelectedItem as TemplateItem)?.Template;

    /// <summary>Re-reads the library, showing the named template (or the first one).</summary>
    private void Reload(string? select = null)
    {
        // Read once, so every card compares against the same default even while the list is being
        // built.
        var @default = library.DefaultId;
        var items = library.List().Select(t => new TemplateItem(t, t.Id == @default,
            Desktop.Controls.TemplatePreviewView.Thumbnail(t, 140, 170))).ToList();
        List.ItemsSource = items;
        // A missing id, or no id at all, lands on the first card; an empty library leaves nothing
        // selected.
        List.SelectedItem = items.FirstOrDefault(i => i.Template.Id == select) ?? items.FirstOrDefault();

        // An empty library gets the start-up hint, and a library with no pinned default says which
        // sheet new plans use.
        StatusText.Text = items.Count == 0
            ? "No templates yet. Import your DXF template, or start a new one."
            : @default == null ? "New plans use the built-in BRIDADEX sheet." : string.Empty;
        // Setting ItemsSource may not raise SelectionChanged when nothing changes, so the buttons
        // are brought in step here as well.
        UpdateButtons();
    }

    /// <summary>The per-template actions need a selection; an empty list has none.</summary>
    private void UpdateButtons()
    {
        var hasSelection = Selected != null;
        // The import, new and built-in-default buttons stay enabled because they need no selected
        // template.
        foreach (var button in new[] { EditButton, DuplicateButton, RenameButton, DefaultButton, DeleteButton, ExportButton })
            button.IsEnabled = hasSelection;
    }

    private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateButtons();

    /// <summary>
    /// A new template of the named size and sheet structure, opened in the editor.
    /// </summary>
    private void OnNewClicked(object sender, RoutedEventArgs e)
    {
        // Anything other than an explicit Landscape, including no selection, is treated as
        // portrait.
        var landscape = NewOrientation.SelectedItem is PageOrientation o && o == PageOrientation.Landscape;
        PaperSize paper;
        if (NewPaper.SelectedItem as string == CustomPaper)
        {
            // A cancelled, malformed or out-of-range answer returns quietly, so no template is
            // created.
            var entered = Ask("Custom paper", "Paper size in millimetres (width × height, portrait):", "300 x 450");
            // Exactly two parts are needed: "300 x 450" gives 300 and 450, while "300" or
            // "300x450x2" is rejected.
            if (entered == null
                || entered.Split(new[] { 'x', 'X', '×', '*', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is not [string w, string h]
                || !double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
                || !double.TryParse(h, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height)
                || width < 50 || height < 50 || width > 2000 || height > 2000)
                return;
            // Portrait is the longest side down; the orientation box asks for "landscape".
            paper = PaperSize.Custom("Custom", Math.Min(width, height), Math.Max(width, height));
        }
        else
        {
            // An unknown name from FromName falls back to A3 rather than failing.
            paper = PaperSize.FromName(NewPaper.SelectedItem as string ?? "A3") ?? PaperSize.A3;
        }

        var name = Ask("New template", "Name for the new template:", $"My {paper.Name} template");
        if (name == null) return;

        // "Custom Template" is not matched here, so it builds a blank sheet just as "Blank
        // Template" does.
        var template = NewLayout.SelectedItem as string == "Standard Survey Plan"
            ? TemplateLayout.FromBuiltIn(name, paper, landscape)
            : TemplateLayout.Blank(name, paper, landscape);
        Edit(template);
    }

    /// <summary>
    /// A drawing sheet from his own CAD, imported as a template — and anything the
    /// import could not tell him about is listed before he keeps it.
    ///
    /// The DXF is read; it is never written, moved, or kept — the library keeps the
    /// edited result as <c>.geotemplate</c> and the DXF stays exactly where it was.
    /// </summary>
    private void OnImportDxfClicked(object sender, RoutedEventArgs e)
    {
        // Without the licensed feature the import stops before any file dialog opens.
        if (!Licensing.AppLicense.Require(DalveDex.Licensing.LicensedFeature.CadImport, this)) return;

        var dialog = new OpenFileDialog
        {
            Title = "Import DXF template",
            Filter = "DXF drawing (*.dxf)|*.dxf",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var result = library.ImportDxf(dialog.FileName);
            // When confirmation is needed, the uncertain points come first and a blank line
            // separates them from the notes.
            var report = result.NeedsConfirmation
                ? new[] { "Template structure needs confirmation." }
                    .Concat(result.Uncertain).Append(string.Empty).Concat(result.Notes).ToList()
                : result.Notes;
            MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, report),
                result.NeedsConfirmation ? "Confirm the template" : "Template imported",
                MessageBoxButton.OK, result.NeedsConfirmation ? MessageBoxImage.Warning : MessageBoxImage.Information);
            // Nothing has been saved yet; the imported template reaches the library only if the
            // editor is kept.
            Edit(result.Template);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Import DXF template", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnEditClicked(object sender, RoutedEventArgs e)
    {
        // A double-click on empty space with no selection does nothing.
        if (Selected is { } template) Edit(template);
    }

    /// <summary>
    /// Edit a template. It is saved as it stands once the arrangement editor is kept,
    /// and the list comes back showing that template whether it was kept or left as
    /// it was.
    /// </summary>
    private void Edit(SheetTemplate template)
    {
        var editor = new TemplateEditorWindow(new TemplateEditorViewModel(template)) { Owner = this };
        if (editor.ShowDialog() is true && editor.Result is { } result)
        {
            // Saved before Reload, so the refreshed list already holds the edited version.
            library.Save(result);
            Reload(result.Id);
        }
        else
        {
            // Reloading after a cancel leaves the same card selected; a new, unsaved template has
            // no card, so the first one is selected instead.
            Reload(template.Id);
        }
    }

    private void OnDuplicateClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } template) return;
        var name = Ask("Duplicate template", "Name for the copy:", template.Name + " (copy)");
        if (name == null) return;
        // The library returns the copy, and its id, not the source's, is the one reselected.
        var copy = library.Duplicate(template, name);
        Reload(copy.Id);
    }

    private void OnRenameClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } template) return;
        var name = Ask("Rename template", "New name:", template.Name);
        if (name == null) return;
        // Reselect by the id Rename returns rather than the old template's id.
        var renamed = library.Rename(template, name);
        Reload(renamed.Id);
    }

    private void OnDefaultClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } template) return;
        // Setting DefaultId updates the library before Reload reads it, so the star moves at once.
        library.DefaultId = template.Id;
        Reload(template.Id);
    }

    private void OnBuiltInDefaultClicked(object sender, RoutedEventArgs e)
    {
        library.DefaultId = null;
        // The current card stays selected while the default is cleared.
        Reload(Selected?.Id);
    }

    private void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } template) return;
        if (MessageBox.Show(this, $"Delete the template \"{template.Name}\"?" + Environment.NewLine + Environment.NewLine
                + "Your original DXF is not affected.",
            "Delete template", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        library.Delete(template);
        // With no id passed, the first remaining card is selected.
        Reload();
    }

    private void OnExportClicked(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } template) return;
        var dialog = new SaveFileDialog
        {
            Title = "Export template",
            FileName = template.Name + ".geotemplate",
            Filter = "BRIDADEX template (*.geotemplate)|*.geotemplate",
        };
        if (dialog.ShowDialog(this) != true) return;
        // Export writes the given file name directly and does not add the template to the library.
        try
        {
            SheetTemplateLibrary.Export(template, dialog.FileName);
            StatusText.Text = "Exported to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Export template", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnImportTemplateClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import template",
            Filter = "BRIDADEX template (*.geotemplate)|*.geotemplate",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var imported = library.ImportTemplateFile(dialog.FileName);
            Reload(imported.Id);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Import template", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>One line of text from the user, or <c>null</c> when they backed out.</summary>
    private string? Ask(string title, string prompt, string initial)
    {
        var window = new TextInputWindow(title, prompt, initial) { Owner = this };
        // An empty or whitespace answer never closes with true, so callers get either non-empty
        // trimmed text or null.
        return window.ShowDialog() is true ? window.Value : null;
    }
}
