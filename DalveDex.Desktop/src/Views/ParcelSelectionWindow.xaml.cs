using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DalveDex.CAD;
using DalveDex.Geometry;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPen = System.Windows.Media.Pen;

namespace DalveDex.Desktop.Views;

/// <summary>Chooses one detected parcel boundary out of the CAD drawing.</summary>
public partial class ParcelSelectionWindow : Window
{
    private readonly IReadOnlyList<CadEntity> entities;

    public ParcelSelectionWindow(IReadOnlyList<ParcelCandidate> candidates, IReadOnlyList<CadEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(entities);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.entities = entities;
        Candidates.ItemsSource = candidates;
        if (candidates.Count > 0) Candidates.SelectedIndex = 0;
    }

    /// <summary>The chosen parcel, its corners named as asked; null until Use parcel is clicked.</summary>
    public ParcelCandidate? SelectedParcel { get; private set; }

    private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => Sketch.Source = Draw(entities, Candidates.SelectedItem as ParcelCandidate);

    private void OnDoubleClick(object sender, MouseButtonEventArgs e) => OnUseClicked(sender, e);

    private void OnUseClicked(object sender, RoutedEventArgs e)
    {
        if (Candidates.SelectedItem is not ParcelCandidate candidate) return;
        if (!int.TryParse(FirstNumber.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var first) || first < 0)
        {
            Problem.Text = "The first number must be a whole number.";
            return;
        }
        SelectedParcel = candidate.WithPointPrefix(Prefix.Text.Trim(), first);
        DialogResult = true;
    }

    /// <summary>The drawing's linework in grey with the chosen boundary over it, north up.</summary>
    private static DrawingImage? Draw(IReadOnlyList<CadEntity> entities, ParcelCandidate? chosen)
    {
        var lines = entities.Select<CadEntity, IReadOnlyList<Coordinate>?>(entity => entity switch
        {
            CadPolyline polyline => polyline.Vertices,
            CadPolygon polygon => [.. polygon.Vertices, polygon.Vertices[0]],
            _ => null,
        }).OfType<IReadOnlyList<Coordinate>>().Where(line => line.Count > 1).ToList();
        var all = lines.SelectMany(line => line).Concat(chosen?.Vertices ?? []).ToList();
        if (all.Count == 0) return null;
        const double size = 400;
        var minE = all.Min(c => c.Easting);
        var maxN = all.Max(c => c.Northing);
        // One scale for both axes keeps the shapes true; a single point still gets a finite scale.
        var scale = size / Math.Max(1e-6, Math.Max(all.Max(c => c.Easting) - minE, maxN - all.Min(c => c.Northing)));
        Point At(Coordinate c) => new((c.Easting - minE) * scale, (maxN - c.Northing) * scale);
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(WpfBrushes.White, null, new Rect(-4, -4, size + 8, size + 8));
            var grey = new WpfPen(WpfBrushes.Gray, 0.8);
            foreach (var line in lines)
                for (var i = 1; i < line.Count; i++) context.DrawLine(grey, At(line[i - 1]), At(line[i]));
            if (chosen is { Vertices.Count: > 1 } parcel)
            {
                var red = new WpfPen(WpfBrushes.Firebrick, 2.5);
                for (var i = 0; i < parcel.Vertices.Count; i++)
                    context.DrawLine(red, At(parcel.Vertices[i]), At(parcel.Vertices[(i + 1) % parcel.Vertices.Count]));
            }
        }
        drawing.Freeze();
        return new DrawingImage(drawing);
    }
}
