/*
 * Choosing a file reads it with CadFileReader, then fills in the details, the default scale and a
 * layer list with every layer ticked. Each edit to a text field and each new file recomputes the
 * placement preview by mapping the file extent's corners through CadImporter.Map with options
 * built from the fields. Import checks the same fields again and sets Result and Options together
 * before closing with DialogResult true, so a caller reading them after a true result gets both.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using DalveDex.Export.Cad;
using DalveDex.Geometry;
using Microsoft.Win32;

namespace DalveDex.Desktop.Views;

/// <summary>
/// Reads a DXF or DWG file and asks which layers to bring in, at what scale and offset,
/// showing where the drawing lands against the outlines already open.
/// </summary>
public partial class CadImportWindow : Window
{
    /// <summary>
    /// This value is only shown in the details text, and reads "Not set" when blank.
    /// </summary>
    private readonly string crs;
    /// <summary>
    /// A box around every point of every open outline, or null when there are none, in which case
    /// the preview skips the overlap check.
    /// </summary>
    private readonly BoundingBox? openExtent;
    /// <summary>
    /// This is the last file read successfully. A failed read throws before assignment, so an
    /// earlier file stays loaded.
    /// </summary>
    private CadFileContent? content;

    public CadImportWindow(string crs, List<IReadOnlyList<Coordinate>> outlines)
    {
        ArgumentNullException.ThrowIfNull(outlines);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.crs = string.IsNullOrWhiteSpace(crs) ? "Not set" : crs;
        var corners = outlines.SelectMany(outline => outline).ToList();
        openExtent = corners.Count == 0 ? null : BoundingBox.FromCoordinates(corners);
    }

    /// <summary>The drawing read from the file; null until Import is clicked.</summary>
    public CadFileContent? Result { get; private set; }

    /// <summary>The layers, scale and offsets chosen; null until Import is clicked.</summary>
    public CadImportOptions? Options { get; private set; }

    /// <summary>One layer of the file, ticked to import it.</summary>
    public sealed class LayerChoice(string name, int count)
    {
        public string Name { get; } = name;
        /// <summary>
        /// N0 adds thousands separators in the current culture, so 1234 objects reads "1,234" in
        /// English.
        /// </summary>
        public string Text { get; } = $"{name}  ({count:N0} objects)";
        public bool Include { get; set; } = true;
    }

    private void OnChooseClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a CAD drawing",
            Filter = "CAD drawings (*.dxf;*.dwg)|*.dxf;*.dwg|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Only these three exception types become a warning, and the window keeps its earlier
            // file. Any other exception propagates.
            content = CadFileReader.Read(dialog.FileName);
        }
        catch (Exception exception) when (exception is CadImportException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        FileText.Text = Path.GetFileName(content.Path);
        // Each skipped entry is written value first, then key, and the sentence is omitted when
        // nothing was skipped.
        var skipped = content.Skipped.Count == 0 ? string.Empty
            : " Not imported: " + string.Join(", ", content.Skipped.Select(s => $"{s.Value} {s.Key}")) + ".";
        Details.Text = $"{content.Format} {content.Version}, units {content.UnitName}, {content.Entities.Count:N0} objects "
            + $"on {content.Layers.Count} layers. Coordinates are taken as {crs}.{skipped}";
        // A file that declares its units sets the scale; otherwise it stays at one metre per unit.
        MetresPerUnit.Text = (content.MetresPerUnit ?? 1).ToString("R", CultureInfo.InvariantCulture);
        // A new list replaces the old one, so ticks from an earlier file are lost and every layer
        // starts included.
        LayerList.ItemsSource = content.Layers.Select(layer => new LayerChoice(layer.Layer, layer.Count)).ToList();
        ShowPlacement();
    }

    private void OnFieldChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ShowPlacement();

    /// <summary>Where the drawing lands with the current scale and offsets, against the open outlines.</summary>
    private void ShowPlacement()
    {
        // Placement can be null while InitializeComponent is still building the window and a
        // field's initial text raises TextChanged.
        if (Placement is null) return;
        // With no file the preview is blank. With a file that has no extent, or unparsable fields,
        // it asks for numbers.
        if (content?.Extent is not { } extent || BuildOptions() is not { } options)
        {
            Placement.Text = content is null ? string.Empty : "Type the scale and offsets as numbers.";
            return;
        }
        // The file extent's minimum and maximum corners are mapped through the chosen scale and
        // offsets, giving the box the imported drawing will occupy.
        var placed = BoundingBox.FromCorners(CadImporter.Map(new Coordinate(extent.MinEasting, extent.MinNorthing), options),
            CadImporter.Map(new Coordinate(extent.MaxEasting, extent.MaxNorthing), options));
        var text = "The drawing will cover " + placed + ".";
        if (openExtent is { } survey)
        {
            // This is a closed-interval test on both axes, so boxes that only touch at an edge
            // count as overlapping.
            bool overlaps = placed.MinEasting <= survey.MaxEasting && survey.MinEasting <= placed.MaxEasting
                && placed.MinNorthing <= survey.MaxNorthing && survey.MinNorthing <= placed.MaxNorthing;
            // This is the straight-line distance between centres: centres 300 m apart in easting
            // and 400 m apart in northing give 500.0 m.
            var gap = Math.Sqrt(Math.Pow(placed.Centre.Easting - survey.Centre.Easting, 2)
                + Math.Pow(placed.Centre.Northing - survey.Centre.Northing, 2));
            text += overlaps
                ? " It overlaps the outlines already in the drawing."
                : string.Create(CultureInfo.CurrentCulture, $" It does not overlap the outlines already in the drawing: the centres are {gap:N1} m apart. Check the units and offsets.");
        }
        Placement.Text = text;
    }

    private CadImportOptions? BuildOptions()
    {
        // Parsing uses the invariant culture without thousands separators, so "1.5" parses but
        // "1,5" does not. NaN and infinity are rejected.
        static bool Number(string text, out double value) =>
            double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
        // The scale must be above zero, while the offsets may be zero or negative.
        if (!Number(MetresPerUnit.Text, out var scale) || scale <= 0
            || !Number(OffsetEasting.Text, out var east) || !Number(OffsetNorthing.Text, out var north))
            return null;
        // Before any file is chosen ItemsSource is null, giving an empty layer set. Names are
        // matched ignoring case.
        var layers = (LayerList.ItemsSource as IEnumerable<LayerChoice> ?? [])
            .Where(layer => layer.Include).Select(layer => layer.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new CadImportOptions(layers, scale, LayerPrefix.Text.Trim(), east, north);
    }

    private void OnImportClicked(object sender, RoutedEventArgs e)
    {
        if (content is null)
        {
            MessageBox.Show(this, "Choose a drawing first.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (BuildOptions() is not { } options)
        {
            MessageBox.Show(this, "Type the scale (above zero) and the offsets as numbers, with a decimal point.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Valid numbers with every layer unticked still produce options, so this case is refused
        // separately.
        if (options.Layers.Count == 0)
        {
            MessageBox.Show(this, "Tick at least one layer to import.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Result = content;
        Options = options;
        DialogResult = true;
    }
}
