/*
 * Edits or creates a plan feature in a WPF dialog. The constructor fills the boxes from an
 * existing feature, or from defaults when there is none. Change handlers keep the road, status,
 * offset and extension panels in step with the chosen kind, placement and extent. When the road is
 * set off its land edge, a scaled preview draws it against the parcel. OK checks every box and
 * sets Result only when all checks pass. The loading flag keeps the visibility and preview updates
 * from running while the constructor is still setting selections that fire those handlers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DalveDex.Data.Import;
using DalveDex.Geometry;
using DalveDex.Core.Styling;
using DalveDex.Layout;
using Point = System.Windows.Point;

namespace DalveDex.Desktop.Views;

public partial class PlanFeatureWindow : Window
{
    /// <summary>
    /// The feature being edited, or null for a new one; its Side, EdgeFrom and EdgeTo have no boxes
    /// and are carried into the saved feature unchanged.
    /// </summary>
    private readonly PlanFeature? existing;
    /// <summary>
    /// The parcel outline, used only when it has at least three points: it is drawn closed in the
    /// preview and tested against inward offsets on save.
    /// </summary>
    private readonly IReadOnlyList<Coordinate>? parcel;
    private readonly bool loading;

    /// <summary>What an extended road gets at each end until someone says otherwise: 15 metres.</summary>
    public const double DefaultExtensionMetres = 15;

    /// <summary>The deepest shift along the land edge anyone can ask for.</summary>
    public const double MaximumOffsetMetres = 1_000;

    public PlanFeatureWindow(PlanFeature? existing, string? headerStreet = null,
                             IReadOnlyList<Coordinate>? parcel = null)
    {
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.existing = existing;
        this.parcel = parcel;
        // Set before any selection changes, because setting ItemsSource and SelectedItem fires the
        // kind and extent handlers, which must not act on half-filled boxes.
        loading = true;
        KindBox.ItemsSource = Enum.GetValues<PlanFeatureKind>();
        StatusBox.ItemsSource = Enum.GetValues<RoadStatus>();
        KindBox.SelectedItem = existing?.Kind ?? PlanFeatureKind.Road;
        StatusBox.SelectedItem = existing?.Status ?? RoadStatus.Proposed;
        // Index 1 (offset) is chosen only for an on-edge feature with a non-zero offset; an offset
        // of 0 shows as plain on-edge placement.
        PlacementBox.SelectedIndex =
            existing is { Placement: RoadPlacement.OnEdge, OffsetMetres: not 0 } ? 1 : 0;
        string street = PlanFeature.RoadNameFromStreet(headerStreet);
        NameNote.Text = street.Length > 0
            ? $"Leave blank to use the street from the plan header: {street}."
            : "Leave blank to use the street from the plan header (none entered yet).";
        if (existing is not null)
        {
            NameBox.Text = existing.Name;
            WidthBox.Text = existing.WidthMetres.ToString(CultureInfo.InvariantCulture);
            // Each point goes on its own line in invariant "R" format, so reading the text back
            // gives the same doubles.
            PointsBox.Text = string.Join(Environment.NewLine,
                existing.Points.Select(p => string.Create(CultureInfo.InvariantCulture,
                    $"{p.Easting:R} {p.Northing:R}")));
            LineWidthBox.Text = existing.LineWidthMillimetres?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            ColourBox.Text = existing.Colour ?? string.Empty;
            DashBox.Text = existing.DashMillimetres.ToString(CultureInfo.InvariantCulture);
            GapBox.Text = existing.GapMillimetres.ToString(CultureInfo.InvariantCulture);
            // The slider keeps labels between 5% and 95%; a stored 0 shows as 0.05 and is saved as
            // 0.05 if OK is pressed.
            LabelSlider.Value = Math.Clamp(existing.LabelPosition, 0.05, 0.95);
            // The signed offset is split into magnitude and direction: -4 becomes "4" with
            // direction index 1 (inside).
            OffsetBox.Text = Math.Abs(existing.OffsetMetres)
                .ToString(CultureInfo.InvariantCulture);
            OffsetDirectionBox.SelectedIndex = existing.OffsetMetres < 0 ? 1 : 0;
            ExtendStartBox.Text = existing.ExtendStartMetres
                .ToString(CultureInfo.InvariantCulture);
            ExtendEndBox.Text = existing.ExtendEndMetres
                .ToString(CultureInfo.InvariantCulture);
            // Extent index 0 means no extension, 1 means both ends at the 15 m default, and 2
            // means custom; for example, 15 at the start and 0 at the end gives 2.
            ExtentBox.SelectedIndex =
                existing.ExtendStartMetres == 0 && existing.ExtendEndMetres == 0 ? 0
                : existing.ExtendStartMetres == DefaultExtensionMetres
                    && existing.ExtendEndMetres == DefaultExtensionMetres ? 1 : 2;
            // The heading names the clicked edge only when both of its ends are known.
            if (existing.EdgeFrom is { } edgeFrom && existing.EdgeTo is { } edgeTo)
            {
                Heading.Text = $"ROAD ALONG {edgeFrom} → {edgeTo}";
                Intro.Text = "The road follows the parcel edge you clicked, in its direction; the other side of the road lies the road width away from the parcel.";
            }
        }
        else ExtentBox.SelectedIndex = 0;

        // Visibility and preview are worked out once, after every box is filled.
        loading = false;
        UpdateVisibility();
        UpdatePreview();
    }

    /// <summary>The feature to save, once the OK button has been pressed.</summary>
    public PlanFeature? Result { get; private set; }

    /// <summary>
    /// Records the parser does not include by default are counted in uncertain and left out;
    /// included records are taken to carry both X and Y.
    /// </summary>
    private IReadOnlyList<Coordinate> ReadPoints(out int uncertain)
    {
        var parsed = CoordinateTextParser.Parse(PointsBox.Text);
        uncertain = parsed.Records.Count(r => !r.IncludedByDefault);
        var points = new List<Coordinate>();
        points.AddRange(from record in parsed.Records
                        where record.IncludedByDefault
                        select new Coordinate(record.X!.Value, record.Y!.Value));
        return points;
    }

    /// <summary>Only the linear kinds have a road to set back, draw through, or extend.</summary>
    private bool IsRoadKind => KindBox.SelectedItem is PlanFeatureKind.Road
        or PlanFeatureKind.Street or PlanFeatureKind.AccessRoad;

    /// <summary>Shows only the boxes the chosen kind and options actually use.</summary>
    private void UpdateVisibility()
    {
        // Skipped during construction; the constructor calls this itself at the end.
        if (loading) return;
        var roadVisibility = IsRoadKind ? Visibility.Visible : Visibility.Collapsed;
        RoadPanel.Visibility = roadVisibility;
        StatusPanel.Visibility = roadVisibility;
        NameNote.Visibility = roadVisibility;
        ExtendPanel.Visibility = ExtentBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        OffsetPanel.Visibility = IsRoadKind && PlacementBox.SelectedIndex == 1
            ? Visibility.Visible : Visibility.Collapsed;
        UpdatePreview();
    }

    /// <summary>Any change to a number that shapes the road redraws the picture at once.</summary>
    private void OnRoadGeometryChanged(object sender, RoutedEventArgs e)
    {
        // The handler can fire while the XAML is still loading, before ErrorText is assigned; that
        // call is ignored.
        if (ErrorText is not null) UpdateVisibility();
    }

    /// <summary>The picture is drawn to the size of its panel, which arrives late and then grows.</summary>
    private void OnPreviewSizeChanged(object sender, SizeChangedEventArgs e) => UpdatePreview();

    /// <summary>The offset the boxes ask for, or null when they do not say a number in range.</summary>
    private double? ReadOffset()
    {
        // Accepts 0 to 1000 inclusive; TryNumber already rejects NaN and infinities.
        if (!TryNumber(OffsetBox.Text, out double metres) || metres is < 0 or > MaximumOffsetMetres) return null;
        // Direction index 1 means inside the land, so 4 becomes -4.
        return OffsetDirectionBox.SelectedIndex == 1 ? -metres : metres;
    }

    /// <summary>The road as the boxes say it — or nothing when they say no.</summary>
    private PlanFeature? PreviewFeature()
    {
        var points = ReadPoints(out _);
        // A road needs at least two points and a width of zero or more to be drawn.
        if (points.Count < 2 || !TryNumber(WidthBox.Text, out double width) || width < 0) return null;
        if (ReadOffset() is not { } offset) return null;
        // Custom extensions that cannot be parsed count as 0, and negative ones are raised to 0.
        var (extendStart, extendEnd) = ExtentBox.SelectedIndex switch
        {
            1 => (DefaultExtensionMetres, DefaultExtensionMetres),
            2 => (TryNumber(ExtendStartBox.Text, out double a) ? Math.Max(0, a) : 0.0,
                  TryNumber(ExtendEndBox.Text, out double b) ? Math.Max(0, b) : 0.0),
            _ => (0.0, 0.0),
        };
        // This is a throwaway road built only for drawing, so its kind is fixed and its name is
        // empty.
        return new PlanFeature(PlanFeatureKind.Road, string.Empty, points, width)
        {
            Placement = RoadPlacement.OnEdge,
            Side = existing?.Side ?? 1,
            OffsetMetres = offset,
            ExtendStartMetres = extendStart,
            ExtendEndMetres = extendEnd,
        };
    }

    /// <summary>Only a road offset from its edge has an interesting relation to it —
    /// between the edge itself and the parcel's outline.</summary>
    private void UpdatePreview()
    {
        // Draws only while the offset panel is shown, meaning a road kind with offset placement;
        // RoadPreview is null during XAML loading.
        if (loading || RoadPreview is null || OffsetPanel.Visibility != Visibility.Visible) return;
        RoadPreview.Children.Clear();
        var candidate = PreviewFeature();
        if (candidate is null)
        {
            // Tells a bad offset apart from missing points or width, since both make
            // PreviewFeature return null.
            OffsetNote.Text = ReadOffset() is null
                ? $"The offset must be a number of metres from 0 to {MaximumOffsetMetres:0}."
                : "Enter the land edge's coordinates and a road width to see the road.";
            return;
        }
        double offset = candidate.OffsetMetres;
        double width = candidate.WidthMetres;
        // With offset -4 and width 10, the note reads 4 m inside for the near edge and |6| = 6 m
        // outside for the far edge.
        OffsetNote.Text = offset != 0
            ? $"The road's near edge is {Math.Abs(offset):0.##} m {(offset < 0 ? "inside" : "outside")} the land edge, measured square to it; the road is {width:0.##} m wide, so its far edge is {Math.Abs(offset + width):0.##} m {(offset + width < 0 ? "inside" : "outside")} it."
            : $"The road lies on the land edge and is {width:0.##} m wide.";

        // The land edge is what the road measures from, so it is drawn as well.
        var lines = new List<IReadOnlyList<Coordinate>>(1 + candidate.DrawnLines.Count) { candidate.Points };
        // Every drawn line goes into the bounding box, so the land edge, the road traces and the
        // closed parcel all fit on the canvas.
        lines.AddRange(candidate.DrawnLines);
        if (parcel is { Count: >= 3 })
            lines.Add(parcel.Concat(new[] { parcel[0] }).ToArray());
        var box = BoundingBox.FromCoordinates(lines.SelectMany(l => l));
        // Before layout ActualWidth is 0, so 500 is used until the size-changed handler redraws;
        // the height comes from the canvas's fixed Height.
        double canvasWidth = RoadPreview.ActualWidth > 0 ? RoadPreview.ActualWidth : 500;
        double canvasHeight = RoadPreview.Height;
        const double margin = 12;
        // The smaller scale of the two axes fits the picture; for a 500×200 canvas and a 100×20 m
        // box, that is min(476/100, 176/20) = 4.76. The tiny floor keeps a flat or one-point box
        // from dividing by zero.
        double scale = Math.Min((canvasWidth - 2 * margin) / Math.Max(box.Width, 0.000001),
                                (canvasHeight - 2 * margin) / Math.Max(box.Height, 0.000001));
        // Centres the picture: continuing the example, ox = (500−476)/2 = 12 and oy = (200−95.2)/2
        // = 52.4.
        double ox = (canvasWidth - box.Width * scale) / 2;
        double oy = (canvasHeight - box.Height * scale) / 2;
        // Northing is flipped because screen y grows downward.
        Point P(Coordinate c) => new(ox + (c.Easting - box.MinEasting) * scale,
                                     oy + (box.MaxNorthing - c.Northing) * scale);
        void Line(IReadOnlyList<Coordinate> pts, Brush brush, double thickness, bool dashed = false)
        {
            var line = new Polyline { Stroke = brush, StrokeThickness = thickness,
                StrokeDashArray = dashed ? new DoubleCollection { 4, 3 } : null };
            foreach (var c in pts) line.Points.Add(P(c));
            RoadPreview.Children.Add(line);
        }
        // Drawing order puts the grey parcel underneath, then the green land edge, then the road
        // traces on top, dashed when the road is proposed.
        if (parcel is { Count: >= 3 })
            Line(parcel.Concat(new[] { parcel[0] }).ToArray(), Brushes.Gray, 1);
        Line(candidate.Points, Brushes.SeaGreen, 3);
        foreach (var trace in candidate.DrawnLines)
            Line(trace, Brushes.SteelBlue, 2, candidate.Status == RoadStatus.Proposed);
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e) => UpdateVisibility();

    private void OnExtentChanged(object sender, SelectionChangedEventArgs e) => UpdateVisibility();

    private void OnPointsChanged(object sender, TextChangedEventArgs e)
    {
        var points = ReadPoints(out int uncertain);
        // Reports how many points were read and how many lines were dropped as uncertain.
        PointsNote.Text = points.Count + " point(s) read."
            + (uncertain > 0 ? $" {uncertain} line(s) could not be confidently interpreted and are left out." : string.Empty);
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" is read the same on every machine; NaN and
    /// infinities are refused.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var points = ReadPoints(out int uncertain);
        // A single point is allowed here; a non-road kind with one point also needs a name further
        // down.
        if (points.Count == 0)
        {
            ErrorText.Text = "Enter at least one coordinate.";
            return;
        }
        // A width of 0 is allowed and gives a single line.
        if (!TryNumber(WidthBox.Text, out double width) || width < 0)
        {
            ErrorText.Text = "The road width must be a number of metres (0 for a single line).";
            return;
        }
        bool isRoad = IsRoadKind;
        // Offset placement counts only for road kinds; for other kinds OffsetMetres is saved as 0.
        bool isOffset = isRoad && PlacementBox.SelectedIndex == 1;
        double offsetMetres = 0;
        if (isOffset)
        {
            if (ReadOffset() is not { } metres)
            {
                ErrorText.Text = $"The road offset must be a number of metres from 0 to {MaximumOffsetMetres:0} (0 leaves the road on the land edge).";
                return;
            }
            offsetMetres = metres;
            // An inward offset so deep that the middle of the shifted edge
            // leaves the parcel is refused.
            if (offsetMetres < 0 && parcel is { Count: >= 3 } && points.Count >= 2)
            {
                // The edge is shifted by Side times the offset. The midpoint between the first and
                // last shifted points must stay inside the parcel, and only inward (negative)
                // offsets are tested.
                var edge = PlanFeature.Offset(points, (existing?.Side ?? 1) * offsetMetres);
                var mid = new Coordinate((edge[0].Easting + edge[^1].Easting) / 2,
                                         (edge[0].Northing + edge[^1].Northing) / 2);
                if (!PlanFeature.InsideRing(parcel, mid))
                {
                    ErrorText.Text = "That offset is larger than the land allows: the road would start outside the boundary. Use a smaller offset or Outside the land.";
                    return;
                }
            }
        }
        if (string.IsNullOrWhiteSpace(NameBox.Text) && points.Count == 1 && !isRoad)
        {
            ErrorText.Text = "A single point only places a name; enter the name.";
            return;
        }
        // Reads the extensions the same way as PreviewFeature; they are kept only for road kinds.
        var (extendStart, extendEnd) = ExtentBox.SelectedIndex switch
        {
            1 => (DefaultExtensionMetres, DefaultExtensionMetres),
            2 => (TryNumber(ExtendStartBox.Text, out double a) ? Math.Max(0, a) : 0.0,
                  TryNumber(ExtendEndBox.Text, out double b) ? Math.Max(0, b) : 0.0),
            _ => (0.0, 0.0),
        };
        // A line width that is missing or not positive is stored as null.
        double? lineWidth = TryNumber(LineWidthBox.Text, out double lw) && lw > 0 ? lw : null;
        string? colour = string.IsNullOrWhiteSpace(ColourBox.Text) ? null : ColourBox.Text.Trim();
        if (colour is not null)
        {
            // The colour is only checked here by parsing it; the trimmed text is what gets stored.
            try { RgbaColor.Parse(colour); }
            catch (FormatException)
            {
                ErrorText.Text = "The colour must be written like #000000.";
                return;
            }
        }
        var kind = (PlanFeatureKind)KindBox.SelectedItem!;
        var feature = new PlanFeature(kind, NameBox.Text.Trim(), points, width)
        {
            Status = isRoad && StatusBox.SelectedItem is RoadStatus status ? status : RoadStatus.Proposed,
            // Both placements run along the land edge; the offset choice only sets OffsetMetres.
            Placement = RoadPlacement.OnEdge,
            Side = existing?.Side ?? 1,
            OffsetMetres = isOffset ? offsetMetres : 0,
            EdgeFrom = existing?.EdgeFrom,
            EdgeTo = existing?.EdgeTo,
            ExtendStartMetres = isRoad ? extendStart : 0,
            ExtendEndMetres = isRoad ? extendEnd : 0,
            LineWidthMillimetres = lineWidth,
            Colour = colour,
            DashMillimetres = TryNumber(DashBox.Text, out double dash) && dash > 0 ? dash : 3,
            GapMillimetres = TryNumber(GapBox.Text, out double gap) && gap > 0 ? gap : 2,
            LabelPosition = LabelSlider.Value,
        };
        Result = feature with { };
        // Setting DialogResult closes a dialog opened with ShowDialog and reports OK to the
        // caller, which then reads Result.
        DialogResult = true;
    }
}
