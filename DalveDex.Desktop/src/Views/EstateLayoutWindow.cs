/*
 * Hosts the estate subdivision dialog: a parent parcel is imported or restored, plot and road
 * settings are read from the form, and a background generator returns candidate layouts to
 * compare. Choosing a candidate hands it to the workspace, which owns the current layout, manual
 * edits and undo/redo. Each layout change rebuilds the printable plan, which feeds the preview,
 * the plot schedule, click hit-testing and file export. A single cancellation source marks a run
 * in flight and is cancelled by a new import, the cancel button, closing or disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalveDex.Desktop.Views;

public sealed class EstateLayoutWindow : System.Windows.Window, System.IDisposable
{
    /// <summary>
    /// The accept callback receives the final layout; nothing reaches the project until the user
    /// presses accept.
    /// </summary>
    private readonly CompositeContext context; private readonly System.Action<DalveDex.CAD.Estate.EstateLayout> accept;
    /// <summary>
    /// The workspace holds the proposed layout and its edit history; the preview draws the current
    /// plan and maps clicks back to page points.
    /// </summary>
    private readonly DalveDex.Desktop.ViewModels.EstateWorkspace workspace; private readonly DalveDex.Desktop.Controls.SheetView preview = new();
    /// <summary>
    /// Multi-row selection lets merge, split, offset and regenerate act on several plots at once.
    /// </summary>
    private readonly System.Windows.Controls.DataGrid schedule = new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = System.Windows.Controls.DataGridSelectionMode.Extended, MaxHeight = 220 };
    private readonly System.Windows.Controls.TextBlock status = new() { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(6) }, boundaryInfo = new() { Text = "Choose the parent boundary to begin.", TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly System.Windows.Controls.TextBox width = Box("15.24"), depth = Box("30.48"), area = Box("0"), roadWidth = Box("9"), roadSetback = Box("0"), minimumArea = Box("150"), frontage = Box("5"), angle = Box("0"), reserveArea = Box("0"), roads = new() { AcceptsReturn = true, MinHeight = 100, TextWrapping = System.Windows.TextWrapping.NoWrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto }, category = Box("Open space");
    private readonly System.Windows.Controls.CheckBox strict = new() { Content = "Keep exact plot dimensions", IsChecked = true }, inaccessible = new() { Content = "Permit plots without road access" }, rotate = new() { Content = "Compare candidate orientations", IsChecked = true }, backToBack = new() { Content = "Allow back-to-back plots", IsChecked = true }, mustFaceRoad = new() { Content = "Every plot must face a road", IsChecked = true };
    /// <summary>
    /// Enum-backed combo boxes are cast straight back to their enum types when options are built,
    /// so their item sources must stay the enum values.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox units = new() { ItemsSource = new[] { "Metres", "Feet" }, SelectedIndex = 0 }, sizingMode = new() { ItemsSource = new[] { "Exact dimensions", "Target area + frontage width (derive depth)" }, SelectedIndex = 0 }, remainder = new() { ItemsSource = System.Enum.GetValues<DalveDex.CAD.Estate.RemainderPolicy>(), SelectedItem = DalveDex.CAD.Estate.RemainderPolicy.OpenSpace }, roadMode = new() { ItemsSource = System.Enum.GetValues<DalveDex.CAD.Estate.RoadLayoutMode>(), SelectedItem = DalveDex.CAD.Estate.RoadLayoutMode.Automatic }, roadKind = new() { ItemsSource = System.Enum.GetValues<DalveDex.CAD.Estate.EstateRoadKind>(), SelectedItem = DalveDex.CAD.Estate.EstateRoadKind.ExistingExternal }, strategy = new() { ItemsSource = System.Enum.GetValues<DalveDex.CAD.Estate.EstateStrategy>(), SelectedItem = DalveDex.CAD.Estate.EstateStrategy.Balanced }, alternatives = new() { DisplayMemberPath = nameof(Alternative.Label) },
        paper = new() { ItemsSource = DalveDex.Layout.PaperSize.Offered.Select(p => p.Name).ToList(), SelectedItem = "A3" }; private readonly System.Windows.Controls.CheckBox landscape = new()
    { Content = "Landscape", IsChecked = true };
    /// <summary>
    /// The parent polygon, its CRS, the in-flight generation token (null when idle), the current
    /// printable plan, and the two road-drawing click modes.
    /// </summary>
    private NetTopologySuite.Geometries.Polygon? boundary; private string crs; private System.Threading.CancellationTokenSource? generation; private DalveDex.Export.Reports.EstatePlan? sheet; private bool drawingRoad, entranceFirst;
    public EstateLayoutWindow(CompositeContext context, DalveDex.CAD.Estate.EstateLayout? saved, System.Action<DalveDex.CAD.Estate.EstateLayout> accept)
    {
        // The licence gate is checked before any field is set, and again on import, generation,
        // accept and export.
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout); this.context = context; this.accept = accept; this.workspace = new(saved); crs = context.ProjectCrs;
        Title = "Estate Layout Generator — proposal"; Width = 1280; Height = 850; MinWidth = 1000; MinHeight = 650; DalveDex.Desktop.Views.WindowPlacement.Attach(this);
        SetResourceReference(BackgroundProperty, "Brush.Surface"); SetResourceReference(ForegroundProperty, "Brush.Text");
        // A fixed 340-pixel settings column sits left of a preview column that takes the remaining
        // width.
        var root = new System.Windows.Controls.Grid(); root.ColumnDefinitions.Add(new() { Width = new(340) }); root.ColumnDefinitions.Add(new() { Width = new(1, System.Windows.GridUnitType.Star) });
        // Every settings button runs through Guard, so expected input and geometry errors appear
        // in the status line instead of escaping the click handler.
        var settings = new System.Windows.Controls.StackPanel { Margin = new(12) }; void Add(string text, System.Action action) { var b = new System.Windows.Controls.Button { Content = text, Margin = new(0, 3, 0, 3), Padding = new(8, 5, 8, 5) }; b.Click += (_, _) => Guard(action); settings.Children.Add(b); }
        void Field(string label, System.Windows.FrameworkElement field) { settings.Children.Add(new System.Windows.Controls.TextBlock { Text = label, Margin = new(0, 8, 0, 3) }); settings.Children.Add(field); }
        settings.Children.Add(boundaryInfo); Add("Use boundary from canvas", () => Import(ParcelImportKind.Canvas)); Add("Paste / open coordinate text", () => Import(ParcelImportKind.Text));
        Add("Import coordinate file", () => Import(ParcelImportKind.File)); Add("Open parcel from GeoProject", () => Import(ParcelImportKind.GeoProject)); Field("Dimension units (width, depth and road width)", units);
        Field("Plot sizing mode", sizingMode); settings.Children.Add(new System.Windows.Controls.TextBlock { Text = "In target-area mode, enter area and frontage width; depth is calculated explicitly. Exact-dimensions mode checks any stated area against width × depth.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 4, 0, 0) }); Field("Plot width", width); Field("Plot depth", depth);
        Field("Target area m² (0 = width × depth)", area); Field("Minimum irregular/split plot area m²", minimumArea); Field("Minimum road frontage (m)", frontage);
        Field("Orientation degrees from grid east", angle); settings.Children.Add(strict); settings.Children.Add(rotate); settings.Children.Add(backToBack); settings.Children.Add(mustFaceRoad); settings.Children.Add(inaccessible);
        Field("Layout strategy", strategy); Field("Road layout", roadMode); Field("Selected road type", roadKind); Field("Road width", roadWidth); Field("Road setback each side", roadSetback); Field("Road centerline: Easting,Northing per line; blank line separates roads", roads);
        Add("Use selected canvas polyline as road", UseCanvasRoad);
        // Extend mode appends clicked vertices to the existing road text.
        Add("Draw / extend road alignment on preview", () => { drawingRoad = true; entranceFirst = false; status.Text = "Click route vertices on the preview, then Finish road drawing."; });
        // Entrance mode clears all road text so the snapped entrance becomes the first vertex of a
        // new alignment.
        Add("Choose boundary entrance then draw road", () => { drawingRoad = true; entranceFirst = true; roads.Text = string.Empty; status.Text = "Click near the boundary entrance, then click the internal route vertices."; });
        Add("Finish road drawing", () => { drawingRoad = false; status.Text = "Road alignment entered. Generate alternatives to review the new corridor."; });
        settings.Children.Add(new System.Windows.Controls.TextBlock { Text = "Automatic uses the selected edge/points as the entrance and generates connected internal streets. ExistingExternal roads are not deducted from the parcel; proposed/internal in-parcel corridors and setbacks are deducted.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 4, 0, 0) });
        Field("What should BRIDADEX do with remaining irregular space?", remainder); Field("Remaining-land category", category);
        Field("Minimum reserved/open area m²", reserveArea);
        // GenerateAsync is started without awaiting; it reports its own errors to the status line.
        Add("Generate alternatives", () => _ = GenerateAsync()); Add("Cancel generation", () => generation?.Cancel()); Field("Compare practical alternatives", alternatives);
        // Setting SelectedIndex after generation also fires this handler, so the first candidate
        // is proposed and drawn at once.
        alternatives.SelectionChanged += (_, _) => { if (alternatives.SelectedItem is Alternative item) Guard(() => { workspace.Propose(item.Layout); Refresh(); }); };
        // Changing paper or orientation rebuilds the plan so preview and export use the new page
        // shape.
        Field("Paper size", paper); settings.Children.Add(landscape); paper.SelectionChanged += (_, _) => Refresh(); landscape.Click += (_, _) => Refresh();
        Add("Accept layout into project", () =>
        {
            DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
            // The layout is passed as a copy carrying the current paper and landscape choice; the
            // workspace's own record is left unchanged.
            if (workspace.Layout is { } value) { accept(value with { Options = value.Options with { Paper = (string)paper.SelectedItem, Landscape = landscape.IsChecked == true } }); status.Text = "Accepted into project. Save the project to keep it."; }
        }); Add("Reject / close", Close); root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = settings, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        var center = new System.Windows.Controls.DockPanel { Margin = new(8) }; System.Windows.Controls.Grid.SetColumn(center, 1); root.Children.Add(center);
        var tools = new System.Windows.Controls.WrapPanel();
        void Tool(string label, System.Action action) { var b = new System.Windows.Controls.Button { Content = label, Padding = new(7, 4, 7, 4), Margin = new(2) }; b.Click += (_, _) => Guard(action); tools.Children.Add(b); }
        // Edits act on the plot numbers selected in the schedule.
        Tool("Fit page", preview.FitPage); Tool("+", preview.ZoomIn); Tool("−", preview.ZoomOut); Tool("Delete plots", () => Edit(() => workspace.Delete(Selected())));
        Tool("Merge", () => Edit(() => workspace.Merge(Selected()), true));
        Tool("Split E/W", () => Edit(() => workspace.Split(Selected(), true), true));
        Tool("Split N/S", () => Edit(() => workspace.Split(Selected(), false), true));
        // The offset box is read only when the offset button is pressed, so an invalid entry fails
        // inside Guard.
        var offset = Box("1"); offset.Width = 50; offset.ToolTip = "Shared boundary perpendicular offset in metres (negative reverses the side). Select two adjacent plots."; tools.Children.Add(offset);
        Tool("Offset boundary (m)", () => Edit(() => workspace.OffsetSharedBoundary(Selected(), Number(offset)), true));
        // The current layout's options are reused with only width and depth replaced, converted
        // from feet when Feet is chosen (50 ft × 0.3048 = 15.24 m).
        Tool("Regenerate selected", () => Edit(() => { var multiplier = units.SelectedIndex == 1 ? .3048 : 1; workspace.Regenerate(Selected(), workspace.Layout!.Options with { Width = Number(width) * multiplier, Depth = Number(depth) * multiplier }); }, true));
        Tool("Undo", () => Edit(workspace.Undo)); Tool("Redo", () => Edit(workspace.Redo));
        // One button per export format; the lower-case name doubles as the file extension.
        foreach (var kind in new[] { "pdf", "png", "dxf", "csv" }) Tool(kind.ToUpperInvariant(), () => Export(kind));
        System.Windows.Controls.DockPanel.SetDock(tools, System.Windows.Controls.Dock.Top); center.Children.Add(tools);
        System.Windows.Controls.DockPanel.SetDock(status, System.Windows.Controls.Dock.Bottom); center.Children.Add(status);
        // Columns bind by property name to the plot records; Area, Perimeter and Frontage show two
        // decimals, other columns show raw values.
        foreach (var name in new[] { "Number", "Area", "Perimeter", "Frontage", "Irregular", "HasRoadAccess" }) schedule.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = name, Binding = new System.Windows.Data.Binding(name) { StringFormat = name is "Area" or "Perimeter" or "Frontage" ? "0.00" : null } });
        // Redrawing on selection change moves the highlight to the selected plot.
        schedule.SelectionChanged += (_, _) => RefreshDrawing(); System.Windows.Controls.DockPanel.SetDock(schedule, System.Windows.Controls.Dock.Bottom); center.Children.Add(schedule);
        // Clicks outside the page or before any plan exists are ignored; otherwise the page point
        // is converted to ground easting and northing.
        center.Children.Add(preview); Content = root; preview.PreviewMouseLeftButtonDown += (_, e) => { if (sheet is not { } plan || preview.PageAt(e.GetPosition(preview)) is not { } point) return;
            var ground = plan.GroundAt(point.X, point.Y);
            if (drawingRoad)
            {
                if (entranceFirst && boundary is not null)
                {
                    // The first entrance click snaps to the nearest point on the boundary ring,
                    // then the flag is cleared so later vertices are placed where clicked.
                    var nearest = NetTopologySuite.Operation.Distance.DistanceOp.NearestPoints(boundary.Boundary, boundary.Factory.CreatePoint(new NetTopologySuite.Geometries.Coordinate(ground.Easting, ground.Northing)))[0];
                    ground = new(nearest.X, nearest.Y); entranceFirst = false;
                }
                // Round-trip format with invariant culture lets GenerateAsync parse back the exact
                // same doubles.
                roads.Text += (string.IsNullOrWhiteSpace(roads.Text) ? string.Empty : Environment.NewLine) + $"{ground.Easting.ToString("R", System.Globalization.CultureInfo.InvariantCulture)},{ground.Northing.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}";
                // Marking the click handled keeps road drawing from also selecting a plot.
                e.Handled = true; return;
            }
            // Outside drawing mode, the first plot whose polygon covers the point (edges included)
            // is selected and scrolled into view; every plot's WKT is parsed again on each click.
            if (workspace.Layout is { } layout) { var reader = new NetTopologySuite.IO.WKTReader(); if (layout.Plots.FirstOrDefault(p => reader.Read(p.Wkt).Covers(new NetTopologySuite.Geometries.GeometryFactory().CreatePoint(new NetTopologySuite.Geometries.Coordinate(ground.Easting, ground.Northing))))
   is { } hit) { schedule.SelectedItem = hit; schedule.ScrollIntoView(hit); } }
        }; Closed += (_, _) => generation?.Cancel();
        // Reopening an existing layout must display its generated plots, options and auditable areas
        // immediately, instead of retaining only the metadata while supplying a blank window.
        if (saved is not null)
        {
            // The saved CRS replaces the project CRS taken earlier, so later generation uses the
            // CRS the layout was built in.
            boundary = (NetTopologySuite.Geometries.Polygon)new NetTopologySuite.IO.WKTReader().Read(saved.BoundaryWkt);
            crs = saved.Crs; boundaryInfo.Text = $"Saved boundary {saved.OriginalArea:F2} m²\n{saved.Crs}";
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            width.Text = saved.Options.Width.ToString(culture); depth.Text = saved.Options.Depth.ToString(culture);
            area.Text = saved.Options.TargetArea.ToString(culture);
            roadWidth.Text = saved.Options.RoadWidth.ToString(culture); roadSetback.Text = saved.Options.RoadSetback.ToString(culture);
            minimumArea.Text = saved.Options.MinimumArea.ToString(culture); frontage.Text = saved.Options.MinimumFrontage.ToString(culture);
            // Orientation comes from the layout record itself rather than its options.
            angle.Text = saved.OrientationDegrees.ToString(culture); strict.IsChecked = saved.Options.StrictDimensions;
            rotate.IsChecked = saved.Options.CompareOrientations; inaccessible.IsChecked = saved.Options.AllowInaccessible;
            backToBack.IsChecked = saved.Options.BackToBack; mustFaceRoad.IsChecked = saved.Options.MustFaceRoad;
            roadMode.SelectedItem = saved.Options.RoadMode; roadKind.SelectedItem = saved.Options.RoadKind; strategy.SelectedItem = saved.Options.Strategy;
            reserveArea.Text = saved.Options.RequiredReserveArea.ToString(culture);
            remainder.SelectedItem = saved.Options.Remainder; category.Text = saved.Options.ReservedCategory;
            // A saved layout opens in target-area mode only when AreaDriven is explicitly true.
            // Unset or false selects exact dimensions.
            sizingMode.SelectedIndex = saved.Options.AreaDriven == true ? 1 : 0;
            paper.SelectedItem = saved.Options.Paper; landscape.IsChecked = saved.Options.Landscape;
            // Multiple road centerlines are blank-line separated so several road corridors
            // can be entered in one estate.
            roads.Text = string.Join(Environment.NewLine + Environment.NewLine,
                saved.Options.RoadCenterlines.Select(r => string.Join(Environment.NewLine,
                    r.Select(p => $"{p[0].ToString("R", System.Globalization.CultureInfo.InvariantCulture)},{p[1].ToString("R", System.Globalization.CultureInfo.InvariantCulture)}"))));
            // Refresh binds the saved plots and builds the plan, so the reopened layout is visible
            // immediately.
            Refresh();
        }
    }
    /// <summary>
    /// Cancelling a pending run stops the background generator once it observes the token.
    /// </summary>
    public void Dispose() { generation?.Cancel(); GC.SuppressFinalize(this); }
    private static System.Windows.Controls.TextBox Box(string text) => new() { Text = text };
    /// <summary>
    /// Invariant culture with Float style accepts signs, exponents and surrounding spaces but no
    /// thousands separators, so "1,5" is rejected; parsed NaN or infinity is also rejected.
    /// </summary>
    private static double Number(System.Windows.Controls.TextBox box) => double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
        ? value : throw new System.ArgumentException("Enter a finite number (decimal point: .).");

    /// <summary>
    /// Only these exception types are converted to status text; any other exception escapes Guard.
    /// </summary>
    private void Guard(System.Action action) { try { action(); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.IOException or UnauthorizedAccessException or NetTopologySuite.Geometries.TopologyException) { status.Text = ex.Message; } }
    /// <summary>
    /// Replaces the parent parcel and discards all state tied to the previous one.
    /// </summary>
    private void Import(ParcelImportKind kind)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        var result = CompositeImporters.Run(this, kind, crs, context);
        // A null or empty result means the importer produced nothing, so the window stays as it
        // was; two or more parcels is an error.
        if (result is null || result.Count == 0) return; if (result.Count != 1) throw new ArgumentException("Choose exactly one connected parent parcel.");
        var parcel = result[0]; var projection = DalveDex.CRS.CrsRegistry.Default.Find(parcel.CoordinateSystem);
        // Plot sizes and areas are computed in metres, so geographic or non-metre projections are
        // refused before any geometry is built.
        if (projection is null || projection.Kind != DalveDex.CRS.CrsKind.Projected || projection.Units != "metre") throw new ArgumentException("Estate subdivision requires a known projected CRS in metres. Convert the source project explicitly first.");
        boundary = DalveDex.CAD.Estate.EstateGenerator.Boundary(parcel.Points.Select(p => p.Position).ToList());
        // A new authoritative parent invalidates every displayed child, audit table, option and result from
        // the previous parcel. Cancel any work already running before exposing the new boundary.
        generation?.Cancel(); workspace.Clear(); schedule.ItemsSource = null; crs = projection.Name;
        boundaryInfo.Text = $"{parcel.SourceName}\nBoundary {boundary.Area:F2} m²\n{crs}";
        alternatives.ItemsSource = null;
        // A placeholder layout with no plots and an empty road polygon gives the preview a bare
        // boundary to draw before any proposal exists.
        var layout = new DalveDex.CAD.Estate.EstateLayout(crs, boundary.AsText(), "POLYGON EMPTY", boundary.AsText(), new DalveDex.CAD.Estate.EstateOptions(), Array.Empty<DalveDex.CAD.Estate.EstatePlot>(), boundary.Area, 0, boundary.Area, 0, 0);
        // The placeholder plan uses a fixed 420 by 297 page until Refresh rebuilds it from the
        // paper settings.
        sheet = new DalveDex.Export.Reports.EstatePlan(layout, 420, 297);
        RefreshDrawing();
    }
    /// <summary>
    /// Copies a road alignment from the main canvas into the road text, replacing every alignment
    /// entered so far.
    /// </summary>
    private void UseCanvasRoad()
    {
        // Only the first polyline among the canvas road candidates is used; other entity types are
        // skipped.
        var candidate = (context.RoadCandidates?.Invoke() ?? Array.Empty<DalveDex.CAD.CadEntity>()).OfType<DalveDex.CAD.CadPolyline>().FirstOrDefault();
        if (candidate is null) throw new InvalidOperationException("Select a road centerline polyline on the main canvas first.");
        // The estate CRS must match the project CRS, since canvas vertices are copied as raw
        // numbers without conversion.
        if (!DalveDex.CRS.CrsRegistry.Default.AreSame(crs, context.ProjectCrs)) throw new InvalidOperationException("The canvas road and estate must have the same recorded CRS.");
        roads.Text = string.Join(Environment.NewLine, candidate.Vertices.Select(p => $"{p.Easting.ToString("R", System.Globalization.CultureInfo.InvariantCulture)},{p.Northing.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}"));
    }

    /// <summary>
    /// Builds options and road alignments from the form, runs the generator on the thread pool, and
    /// lists the returned candidates.
    /// </summary>
    private async System.Threading.Tasks.Task GenerateAsync()
    {
        // A non-null token means a run is already in flight, so repeated clicks are ignored.
        if (generation is not null) return;
        try
        {
            DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
            // The generator gets its own copy, so an import that replaces the boundary during a
            // run cannot alter the geometry being worked on.
            var parent = (NetTopologySuite.Geometries.Polygon)(boundary?.Copy() ?? throw new InvalidOperationException("Choose a boundary first."));
            double multiplier = units.SelectedIndex == 1 ? .3048 : 1;
            bool areaDriven = sizingMode.SelectedIndex == 1;
            double targetArea = Number(area), resolvedWidth = Number(width) * multiplier;
            // In area-driven mode depth is area ÷ width: 450 m² with a 15 m frontage gives a 30 m
            // depth. Target area is always in m² and is not scaled by the unit multiplier.
            double resolvedDepth = areaDriven ? targetArea / resolvedWidth : Number(depth) * multiplier;
            if (areaDriven)
            {
                if (targetArea <= 0 || resolvedWidth <= 0) throw new ArgumentException("Area-driven sizing requires a positive target area and frontage width.");
                // Display the engineering value that the exact-area plot will use rather than leaving
                // obsolete cells and making a width-driven regeneration ambiguous.
                depth.Text = (resolvedDepth / multiplier).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
            }
            var options = new DalveDex.CAD.Estate.EstateOptions
            {
                Width = resolvedWidth,   // always resolved to metres; no raw unit text reaches the solver
                Depth = resolvedDepth, TargetArea = targetArea, AreaDriven = areaDriven, Paper = (string)paper.SelectedItem, Landscape = landscape.IsChecked == true,
                MinimumArea = Number(minimumArea), MinimumFrontage = Number(frontage), RoadWidth = Number(roadWidth) * multiplier, RoadSetback = Number(roadSetback) * multiplier,
                RequiredReserveArea = Number(reserveArea), OrientationDegrees = Number(angle), CompareOrientations = rotate.IsChecked == true, StrictDimensions = strict.IsChecked == true,
                AllowInaccessible = inaccessible.IsChecked == true, BackToBack = backToBack.IsChecked == true, MustFaceRoad = mustFaceRoad.IsChecked == true,
                RoadMode = (DalveDex.CAD.Estate.RoadLayoutMode)roadMode.SelectedItem, RoadKind = (DalveDex.CAD.Estate.EstateRoadKind)roadKind.SelectedItem,
                Strategy = (DalveDex.CAD.Estate.EstateStrategy)strategy.SelectedItem, Remainder = (DalveDex.CAD.Estate.RemainderPolicy)remainder.SelectedItem,
                ReservedCategory = category.Text.Trim()
            };
            var alignments = new List<IReadOnlyList<DalveDex.Geometry.Coordinate>>(); var current = new List<DalveDex.Geometry.Coordinate>();
            // Lines are split on newline after carriage returns are removed, so Windows and Unix
            // line endings parse alike.
            foreach (var row in roads.Text.Replace("\r", "", StringComparison.Ordinal).Split('\n'))
            {
                // A blank or whitespace-only line closes the current alignment; repeated blank
                // lines never add empty ones. "1,2 / 3,4 / blank / 5,6" gives two alignments.
                if (string.IsNullOrWhiteSpace(row)) { if (current.Count > 0) alignments.Add(current); current = new(); continue; }
                // Each non-blank line must split into exactly two parts; a number that fails to
                // parse throws, and the outer catch reports it as a refused proposal.
                var parts = row.Split(','); if (parts.Length != 2) throw new ArgumentException("Road coordinates use Easting,Northing per line.");
                current.Add(new DalveDex.Geometry.Coordinate(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
            }
            if (current.Count > 0) alignments.Add(current);
            // The token is created only after all inputs parse, so a form error never leaves a run
            // marked as in flight.
            generation = new System.Threading.CancellationTokenSource(); var token = generation.Token; status.Text = "Generating and checking candidate geometries…";
            var results = await System.Threading.Tasks.Task.Run(() => DalveDex.CAD.Estate.EstateGenerator.Generate(parent, crs, options, alignments, token), token);
            // A cancel that arrives just as the generator returns still discards its results.
            token.ThrowIfCancellationRequested();
            // The licence may lapse while generation is running on the thread pool, so the
            // entitlement is revalidated before any candidate is shown.
            DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
            // Each candidate is labelled with strategy, orientation, plot counts and road and
            // reserve areas, e.g. "Balanced: 12.5° | 40 plots (36 regular) | roads 1520.0 m² |
            // reserve 300.0 m²".
            alternatives.ItemsSource = results.Select(c => new Alternative(c, $"{options.Strategy}: {c.OrientationDegrees:F1}° | {c.Plots.Count} plots ({c.Plots.Count(static p => !p.Irregular)} regular) | roads {c.RoadArea:F1} m² | reserve {c.ReservedArea:F1} m²")).ToList();
            // Selecting the first candidate proposes it through the alternatives selection
            // handler.
            alternatives.SelectedIndex = 0;
        }
        catch (OperationCanceledException) { status.Text = "Generation cancelled."; }
        catch (Exception ex) { status.Text = "Proposal refused: " + ex.Message; }
        finally { generation?.Dispose(); generation = null; }
    }
    /// <summary>
    /// Returns the numbers of all schedule-selected plots; rows of other types are skipped.
    /// </summary>
    private int[] Selected() => schedule.SelectedItems.OfType<DalveDex.CAD.Estate.EstatePlot>().Select(p => p.Number).ToArray();
    /// <summary>
    /// Runs a workspace edit, then refreshes; nothing happens without a layout, and under strict
    /// dimensions an edit that can resize plots needs explicit Yes (No is the default answer).
    /// </summary>
    private void Edit(System.Action action, bool changesDimensions = false)
    {
        var layout = workspace.Layout; if (layout is null) return;
        if (changesDimensions && layout.Options.StrictDimensions && System.Windows.MessageBox.Show(this, "This manual edit can change the exact plot dimensions. Permit this change to the selected plots? Unselected plots and the road corridor are preserved.", "Strict plot dimensions", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
        action(); Refresh();
    }
    /// <summary>
    /// Rebinds the schedule, rebuilds the printable plan for the chosen paper, and writes the area
    /// audit to the status line.
    /// </summary>
    private void Refresh()
    {
        // With no layout the previous schedule, plan and status are left as they are.
        if (workspace.Layout is not { } layout) return; schedule.ItemsSource = layout.Plots;
        // PaperSize remains the engineering data model; WPF supplies only the corresponding page shape.
        var pageSize = DalveDex.Layout.PaperSize.Offered.FirstOrDefault(p => p.Name == (string)paper.SelectedItem) ?? DalveDex.Layout.PaperSize.Offered[0];
        double pageShort = pageSize.ShortSideMillimetres, pageLong = pageSize.LongSideMillimetres;
        // In landscape the longer side is passed first, e.g. A3 becomes 420 by 297 instead of 297
        // by 420.
        if (landscape.IsChecked == true) (pageShort, pageLong) = (Math.Max(pageShort, pageLong), Math.Min(pageShort, pageLong));
        sheet = new DalveDex.Export.Reports.EstatePlan(layout, pageShort, pageLong);
        // Accounted area is roads plus plot areas plus reserved area; difference and tolerance are
        // taken from the layout.
        status.Text = $"Original {layout.OriginalArea:F3} m² | Roads {layout.RoadArea:F3} m² | Plots {layout.Plots.Sum(p => p.Area):F3} m²\nRegular {layout.Plots.Count(p => !p.Irregular)}, irregular {layout.Plots.Count(p => p.Irregular)} | {layout.Options.ReservedCategory} {layout.ReservedArea:F3} m²\nAccounted {layout.RoadArea + layout.Plots.Sum(p => p.Area) + layout.ReservedArea:F3} m² | Difference {layout.AreaDifference:G4} m² (tolerance {layout.AreaTolerance:G4} m²).";
        RefreshDrawing();
    }
    /// <summary>
    /// Redraws the current plan, highlighting the schedule-selected plot, or none when -1 is
    /// passed.
    /// </summary>
    private void RefreshDrawing()
    {
        if (sheet is not { } plan) return;
        // The second rectangle is inset from the full page by 10 on the sides, 30 at the top and
        // 20 at the bottom.
        preview.Show(new DalveDex.Layout.PageRect(0, 0, plan.Width, plan.Height), (surface, k) => plan.Render(surface, k, schedule.SelectedItem is DalveDex.CAD.Estate.EstatePlot plot ? plot.Number : -1),
            new DalveDex.Layout.PageRect(10, 30, plan.Width - 20, plan.Height - 50));
    }
    /// <summary>
    /// Writes the current plan in the chosen format to a temporary name beside the target, then
    /// moves it over the target.
    /// </summary>
    private void Export(string kind)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
        if (sheet is not { } plan) throw new InvalidOperationException("Generate a proposal first.");
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = $"{kind.ToUpperInvariant()} (*.{kind})|*.{kind}", FileName = $"estate-layout.{kind}", OverwritePrompt = true }; if (dialog.ShowDialog(this) != true) return;
        // Unique promote-on-success target prevents concurrent exports from clobbering one another.
        string promoted = dialog.FileName + "." + Guid.NewGuid().ToString("N") + "." + kind;
        try
        {
            switch (kind) { case "dxf": plan.WriteDxf(promoted); break; case "csv": using (var writer = new StreamWriter(promoted)) plan.WriteCsv(writer); break;
                default: using (var stream = System.IO.File.Create(promoted)) { if (kind == "pdf") plan.WritePdf(stream); else plan.WritePng(stream, 150); } break; }
            // The overwriting move replaces the chosen file only after writing succeeded.
            System.IO.File.Move(promoted, dialog.FileName, true); status.Text = "Saved " + dialog.FileName;
        }
        finally { if (System.IO.File.Exists(promoted)) System.IO.File.Delete(promoted); }
    }
    /// <summary>
    /// Pairs a candidate layout with the label shown in the alternatives list.
    /// </summary>
    private sealed record Alternative(DalveDex.CAD.Estate.EstateLayout Layout, string Label);
}
