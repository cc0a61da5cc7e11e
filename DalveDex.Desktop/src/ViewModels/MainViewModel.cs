/*
 * Runs the main window: it holds the survey points, the control network and the project metadata,
 * and drives one CanvasWorkspace whose drawing, undo history, camera and layers show them.
 * Imports, CRS changes, parcel switching and project open or save replace or rewrite that shared
 * state. They then clear the history, or add to it, rebuild the Properties panel and ask the
 * canvas to redraw. Undoable edits go through Workspace.History as commands, while wholesale
 * replacements clear the history and set a separate dirty flag. Licensed features call LicenseGate
 * before touching state. The control-survey route overlay is created on first use and kept in step
 * through its events and the ControlSurvey property.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveDex.CAD;
using DalveDex.CAD.Commands;
using DalveDex.CAD.Control;
using DalveDex.Core.Commands;
using DalveDex.Core.Precision;
using DalveDex.Core.Styling;
using DalveDex.CRS;
using DalveDex.Data.ControlDatabase;
using DalveDex.Data.Crs;
using DalveDex.Data.Project;
using DalveDex.Data.Validation;
using DalveDex.Desktop.Canvas;
using DalveDex.Desktop.Canvas.Basemap;
using DalveDex.Desktop.Themes;
using DalveDex.Infrastructure;
using DalveDex.Recognition;
using DalveDex.Export.Cad;
using DalveDex.Licensing;
using DalveDex.Geometry;
using DalveDex.Rendering;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// The main window. It owns the survey itself and the canvas over that survey, so the
/// two can never disagree about what is on the drawing.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shown beside the command line whenever no plot is running; RefreshCommandPrompt falls back
    /// to it when Workspace.Plot is null.
    /// </summary>
    private const string IdlePrompt = "Command: type PL to plot a boundary by coordinates and bearings";

    private readonly ThemeManager _themeManager;
    private readonly ILogger<MainViewModel> _logger;
    private readonly PrecisionPolicy _precision;
    /// <summary>
    /// Builds the Properties panel groups (areas and selection descriptions); the workspace is
    /// given this same instance in the constructor.
    /// </summary>
    private readonly PropertyReadout _readout;
    /// <summary>
    /// Draws the Control network into the shared drawing; TransformProject, ApplyProject and
    /// ActivateProjectParcel call its Redraw after they replace the network.
    /// </summary>
    private readonly ControlContext _controlContext;
    /// <summary>
    /// Dirty flag for changes that bypass the undo history, such as imports, metadata writes and
    /// parcel edits. IsDirty ORs it with the history's own flag, and saving or opening a project
    /// resets it.
    /// </summary>
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Created on the first read of LayersPanel and bound to the same Layers collection, so layers
    /// added later still appear in the panel.
    /// </summary>
    private LayersPanelViewModel? _layersPanel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private string? projectName;

    [ObservableProperty]
    private string themeName;

    [ObservableProperty]
    private RenderTheme canvasTheme;

    [ObservableProperty]
    private SurveyTool activeTool;

    // ----- Import ----------------------------------------------------------------

    /// <summary>
    /// Adds a parsed CAD file to the drawing as whole entities, creating any layer it
    /// names that the drawing does not have yet.
    /// </summary>
    public int ImportCad(DalveDex.Export.Cad.CadFileContent content, DalveDex.Export.Cad.CadImportOptions options)
    {
        // The licence check comes before the argument check, so an unlicensed call fails even with
        // null content.
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.CadImport);
        ArgumentNullException.ThrowIfNull(content);
        var entities = DalveDex.Export.Cad.CadImporter.Build(content, options);
        // Layer names are compared ordinally, so "Walls" and "WALLS" become two layers. Each
        // missing layer also gets a LayerViewModel so the panel lists it; adding these layers is
        // not part of the undo step below.
        foreach (var name in entities.Select(e => e.LayerName).Distinct(StringComparer.Ordinal))
        {
            if (Workspace.Drawing.HasLayer(name)) continue;
            Workspace.Drawing.AddLayer(new CadLayer(name));
            Layers.Add(new LayerViewModel(Workspace.Drawing.Layer(name), Workspace.RequestRedraw));
        }

        // An empty import adds no history entry and leaves the view where it was; the returned
        // count is then zero.
        if (entities.Count > 0)
        {
            // All the imported entities go in through one command, so one undo removes the whole
            // file; the label names the file, e.g. "Import site.dxf".
            Workspace.History.Execute(new AddEntitiesCommand(
                Workspace.Drawing, entities, "Import " + Path.GetFileName(content.Path)));
            Workspace.ZoomExtent();
        }

        return entities.Count;
    }

    /// <summary>
    /// The closed polygons already drawn in the CAD file as survey parcels — the same
    /// boundaries the user can redraw by hand, recognized from what is there.
    /// </summary>
    public IReadOnlyList<ParcelCandidate> DetectParcelCandidates()
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.CadImport);
        // Detection scans every entity in the drawing, not only the last import. An unknown or
        // unset project CRS counts as not projected.
        return ParcelCandidateDetector.Detect(
            Workspace.Drawing.Entities, "P",
            CrsRegistry.Default.Find(CoordinateSystem)?.Kind == CrsKind.Projected);
    }

    /// <summary>
    /// Makes a recognized parcel the survey: its corners become the boundary, drawn
    /// with leg lengths and bearings.
    /// </summary>
    public void ApplyCadParcel(ParcelCandidate parcel, bool annotateLegs = true)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.CadImport);
        ArgumentNullException.ThrowIfNull(parcel);
        // A project whose catalogue already holds other parcels is refused here; the parcel would
        // otherwise replace the active parcel's points outside the catalogue.
        if (HasMultipleParcels)
            throw new InvalidOperationException("Use Parcel Manager to add CAD parcels to a multi-parcel project.");
        // The parcel's points replace the survey outright and its geometry is composed into the
        // existing drawing. None of this goes through the history, so the dirty flag is set by
        // hand.
        _surveyPoints.Clear();
        _surveyPoints.AddRange(parcel.Points);
        _hasUnsavedChanges = true;
        Properties.Clear();
        // Three corners make the smallest boundary. With fewer, the points are drawn on the POINTS
        // layer and no area is added, which leaves Properties empty.
        if (parcel.Points.Count >= 3)
        {
            var boundary = new SurveyBoundary(parcel.Points);
            new DrawingComposer(_precision).Compose(Workspace.Drawing, boundary, annotateLegs);
            Properties.Add(_readout.MeasureArea(boundary.Coordinates));
        }
        else DrawingComposer.ComposePoints(Workspace.Drawing, parcel.Points, "POINTS");
        // HasProperties is computed from Properties.Count, so its change must be raised by hand
        // after the collection changes.
        OnPropertyChanged(nameof(HasProperties));
        UpdateScaleText();
        Workspace.ZoomExtent();
        Workspace.RequestRedraw();
        // Area and corner count come from the candidate itself, and the area has two decimals,
        // e.g. "1,234.57 m²" in an English culture.
        StatusMessage = $"Selected parcel '{parcel.Name}' ({parcel.Area.SquareMetres:N2} m², {parcel.VertexCount} corners) as survey boundary.";
    }

    // ----- Command line (PL, …) ---------------------------------------------------

    /// <summary>True while the command line is collecting the parts of a command.</summary>
    public bool IsPlotting => Workspace.IsPlotting;

    /// <summary>
    /// Enter in the command line. While plotting, the typed text is the next part of
    /// the command (bearing or distance); otherwise it names a command to start.
    /// </summary>
    public void SubmitCommandLine()
    {
        // The box is cleared before the text is acted on. While plotting, the clear fires
        // OnCommandTextChanged with an empty preview, which leaves the feedback unchanged if the
        // preview is empty; the submit message then replaces it.
        var text = CommandText.Trim();
        CommandText = string.Empty;

        // While plotting, every Enter goes to the plot, including an empty line; only the idle
        // branch ignores empty input.
        if (Workspace.IsPlotting)
        {
            CommandFeedback = Workspace.SubmitPlot(text).Message;
            RefreshCommandPrompt();
            return;
        }

        // An empty line while idle changes nothing, not even the last feedback.
        if (text.Length == 0) return;

        // Three spellings start a plot, compared without case, so "pl", "Pline" and "PLOT" all
        // match.
        if (text.Equals("PL", StringComparison.OrdinalIgnoreCase)
            || text.Equals("PLINE", StringComparison.OrdinalIgnoreCase)
            || text.Equals("PLOT", StringComparison.OrdinalIgnoreCase))
        {
            Workspace.BeginPlot();
            CommandFeedback = string.Empty;
            RefreshCommandPrompt();
            return;
        }

        // Any other word only reports itself; the prompt and plotting state are unchanged.
        CommandFeedback = $"Unknown command \"{text}\". Type PL to plot a boundary.";
    }

    /// <summary>Escape: cancel the command line.</summary>
    public void CancelCommandLine()
    {
        CommandText = string.Empty;
        if (Workspace.IsPlotting)
        {
            Workspace.CancelPlot();
            CommandFeedback = "Plotting cancelled.";
        }

        // The prompt is refreshed even when nothing was being plotted, so Escape also restores the
        // idle hint.
        RefreshCommandPrompt();
    }

    private void RefreshCommandPrompt()
    {
        // IsPlotting is read from the workspace and has no setter, so its change is raised here
        // alongside the prompt; the constructor also routes Workspace.PlotChanged to this method.
        CommandPrompt = Workspace.Plot?.Prompt ?? IdlePrompt;
        OnPropertyChanged(nameof(IsPlotting));
    }

    // ----- Control survey / database search ----------------------------------------

    /// <summary>The parcel being worked on: its control points' centre, used as the search centre.</summary>
    public Coordinate? ParcelCentre => _surveyPoints.Count == 0
        ? null
        : BoundingBox.FromCoordinates(_surveyPoints.Select(p => p.Position)).Centre;

    /// <summary>The standard-database record clicked on the canvas, for the Search pane.</summary>
    public ControlRecord? ClickedDatabaseControl { get; private set; }

    /// <summary>True when a standard-database station has been clicked.</summary>
    public bool HasClickedDatabaseControl => ClickedDatabaseControl is not null;

    /// <summary>
    /// Set on the first hook so the two handlers below are attached once, however often the
    /// database layer is shown again.
    /// </summary>
    private bool _databaseHooked;

    /// <summary>Wires the viewer and the database panel together, once.</summary>
    private void HookDatabase()
    {
        if (_databaseHooked) return;
        _databaseHooked = true;
        // Canvas clicks on a database station arrive as an IndexedControl; ShowDatabaseControl
        // looks up the full record by its id.
        Workspace.DatabaseControlClicked += (_, c) => ShowDatabaseControl(c);
        var db = ControlDatabaseViewModel.Database;
        // The Changed handler is attached only if a database exists at the moment of the first
        // hook. It copies the new index into the canvas layer and redraws.
        if (db is not null)
            db.Changed += (_, _) =>
            {
                Workspace.DatabaseLayer.Index = db.Index;
                Workspace.RequestRedraw();
            };
    }

    private void ShowDatabaseControl(IndexedControl control)
    {
        var db = ControlDatabaseViewModel.Database;
        // A click on an id the database no longer finds returns early, so the earlier details and
        // highlight stay.
        var record = db?.Find(control.Id);
        if (record is null) return;
        ClickedDatabaseControl = record;
        // Describe receives the parcel centre, which is null when the survey has no points, and
        // the project CRS, so the details can relate the station to the parcel.
        DatabaseControlDetails = ControlDatabaseViewModel.Describe(
            record, ParcelCentre, CoordinateSystem);
        // A new one-element set replaces any earlier highlight, so only the last clicked station
        // is marked.
        Workspace.DatabaseLayer.Highlighted = new HashSet<long> { record.Id };
        // These properties have private setters with no generated notification, so each change is
        // raised by hand.
        OnPropertyChanged(nameof(ClickedDatabaseControl));
        OnPropertyChanged(nameof(HasClickedDatabaseControl));
        OnPropertyChanged(nameof(DatabaseControlDetails));
        Workspace.RequestRedraw();
    }

    /// <summary>The details of the clicked standard-database station.</summary>
    public string DatabaseControlDetails { get; private set; } = string.Empty;

    /// <summary>The text typed in the command line.</summary>
    [ObservableProperty]
    private string commandText = string.Empty;

    /// <summary>
    /// Generated callback for CommandText. While plotting, each edit asks the workspace for a
    /// preview; a non-empty preview replaces the feedback, and an empty one keeps the last message.
    /// </summary>
    partial void OnCommandTextChanged(string value)
    {
        if (!Workspace.IsPlotting) return;
        var preview = Workspace.PreviewPlot(value.Trim());
        if (preview.Length > 0) CommandFeedback = preview;
    }

    /// <summary>The prompt beside the command line: what is being asked for, or the idle hint.</summary>
    [ObservableProperty]
    private string commandPrompt = IdlePrompt;

    /// <summary>What the last command did: an error, or an instruction for the next step.</summary>
    [ObservableProperty]
    private string commandFeedback = string.Empty;

    /// <summary>When shown, the standard control database is drawn on the viewer.</summary>
    [ObservableProperty]
    private bool showDatabaseControls;

    /// <summary>
    /// Generated callback for ShowDatabaseControls. Without a licence the flag is forced back to
    /// false. That assignment runs this callback again with false, which hides the layer and clears
    /// the clicked details before the outer call returns.
    /// </summary>
    partial void OnShowDatabaseControlsChanged(bool value)
    {
        if (value && !LicenseGate.Allows(LicensedFeature.ControlDatabase))
        {
            ShowDatabaseControls = false;
            StatusMessage = LicenseGate.Denial(LicensedFeature.ControlDatabase);
            return;
        }
        // Turning the layer on hooks the events once and copies the current index, which is null
        // when no database is loaded.
        Workspace.DatabaseLayer.IsVisible = value;
        if (value)
        {
            HookDatabase();
            Workspace.DatabaseLayer.Index = ControlDatabaseViewModel.Database?.Index;
        }
        // Turning it off also forgets the clicked station, so the Search pane shows no details for
        // a hidden layer.
        if (!value)
        {
            DatabaseControlDetails = string.Empty;
            ClickedDatabaseControl = null;
            OnPropertyChanged(nameof(DatabaseControlDetails));
            OnPropertyChanged(nameof(ClickedDatabaseControl));
            OnPropertyChanged(nameof(HasClickedDatabaseControl));
        }
        Workspace.RequestRedraw();
    }

    // ----- Control survey (LPI theoretical NL route) -----------------------------

    /// <summary>The traverse route for the opening control survey.</summary>
    public DalveDex.Survey.Control.ControlNetwork Control { get; } = new();

    /// <summary>
    /// Backing field for the overlay. Code that must not create the overlay (theme changes,
    /// ControlSurvey writes, NewProject, ApplyProject) tests this field rather than the property.
    /// </summary>
    private ControlOverlay? _controlOverlay;
    /// <summary>
    /// The first read builds the overlay and installs it as Workspace.Overlay, so even a getter
    /// such as RouteIsValid or CanResetRoute brings it into being.
    /// </summary>
    public DalveDex.Desktop.Canvas.ControlOverlay ControlOverlay => _controlOverlay ??= CreateControlOverlay();

    /// <summary>When shown, the Control Survey (NL route) draws on the viewer.</summary>
    [ObservableProperty]
    private bool showControlSurvey;

    /// <summary>
    /// Generated callback for ShowControlSurvey. A missing licence flips the flag back; the
    /// re-entered call with false hides the overlay and refreshes the panel.
    /// </summary>
    partial void OnShowControlSurveyChanged(bool value)
    {
        if (value && !LicenseGate.Allows(LicensedFeature.ControlSurvey))
        {
            ShowControlSurvey = false;
            StatusMessage = LicenseGate.Denial(LicensedFeature.ControlSurvey);
            return;
        }
        ControlOverlay.IsVisible = value;
        if (value)
        {
            // Loading reads the current ControlSurvey settings. The camera then fits every inbound
            // and outbound peg with a 0.15 margin, but only if there are at least two pegs to
            // bound.
            ControlOverlay.Load(ControlSurvey);
            var route = ControlOverlay.Route;
            if (route is not null)
            {
                var points = route.InboundPath.Select(s => s.Position).Concat(route.OutboundPath.Select(s => s.Position)).ToList();
                if (points.Count >= 2)
                {
                    Workspace.Camera.ZoomTo(BoundingBox.FromCoordinates(points), 0.15);
                    UpdateScaleText();
                }
            }
        }
        // The redraw and panel refresh run whether the overlay was turned on or off.
        Workspace.RequestRedraw();
        RefreshRoutePanel();
    }

    /// <summary>When locked the route cannot be moved on the canvas; only the properties panel edits it.</summary>
    [ObservableProperty] private bool lockControlRoute;

    /// <summary>
    /// Forwarded straight to the overlay; this also creates the overlay if it does not exist yet.
    /// </summary>
    partial void OnLockControlRouteChanged(bool value) => ControlOverlay.IsLocked = value;

    /// <summary>
    /// False when there is no validation report yet, as well as when the report says the route is
    /// invalid.
    /// </summary>
    public bool RouteIsValid => ControlOverlay.Report?.IsValid ?? false;
    public string SelectedPegName => SelectedPeg()?.Name ?? string.Empty;
    public bool IsPegSelected => SelectedPeg() is not null;
    /// <summary>
    /// Bound to the Summary, Nodes and Checks panels; RefreshRoutePanelCore clears and refills all
    /// three on every refresh.
    /// </summary>
    public ObservableCollection<string> RouteSummary { get; } = [];
    public ObservableCollection<string> RouteLegs { get; } = [];
    public ObservableCollection<string> RouteChecks { get; } = [];

    /// <summary>
    /// Kept as text so a half-typed value can sit in the box; ApplyPegCoordinates parses them only
    /// when the edit is applied.
    /// </summary>
    [ObservableProperty] private string pegEasting = string.Empty;
    [ObservableProperty] private string pegNorthing = string.Empty;
    [ObservableProperty] private string pegNewName = string.Empty;
    public string PegPreviousLeg { get; private set; } = string.Empty;
    public string PegNextLeg { get; private set; } = string.Empty;
    public string RouteEditMessage { get; private set; } = string.Empty;
    /// <summary>
    /// True only when the settings are marked "ManuallyEdited" and still keep an original entry or
    /// exit route to return to.
    /// </summary>
    public bool CanResetRoute => ControlOverlay.Settings is { RouteStatus: "ManuallyEdited" } settings
        && (settings.OriginalRoute.Count > 0 || settings.OriginalExitRoute.Count > 0);

    /// <summary>
    /// Adds a neighbourhood peg (NL) to the selected leg as its only point, when that leg
    /// has none, or at its end otherwise. Either way the route follows the new peg.
    /// </summary>
    public void AddPeg(RouteLeg leg)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        var route = ControlOverlay.Route;
        // With no route nothing happens. An empty leg gets its first peg at index 0, inserted
        // before. Otherwise the new peg goes after the last index, e.g. after index 3 on a
        // four-peg leg. Both go through the workspace history under the label "add NL".
        if (route is not null && route.Pegs(leg).Count == 0)
        {
            ControlOverlay.Edit(Workspace.History, "add NL", r => r.InsertPeg(leg, 0, after: false));
            return;
        }
        if (route is not null)
        {
            var last = route.Pegs(leg).Count - 1;
            ControlOverlay.Edit(Workspace.History, "add NL", r => r.InsertPeg(leg, last, after: true));
        }
    }

    /// <summary>Inserts a peg before or after the selected one, on the same leg.</summary>
    public void InsertPeg(bool after)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        // Does nothing without a selection; the new peg goes before or after target.Index on the
        // selected peg's leg.
        if (ControlOverlay.Selected is not { } target) return;
        ControlOverlay.Edit(Workspace.History, after ? "insert NL after" : "insert NL before",
            r => r.InsertPeg(target.Leg, target.Index, after));
    }

    /// <summary>Deletes the selected peg. The route refuses to fall below one peg.</summary>
    public void DeletePeg()
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        // Both the selection and its peg must exist; a stale index past the end of the leg makes
        // SelectedPeg null and the call a no-op.
        if (ControlOverlay.Selected is not { } target || SelectedPeg() is not { } peg) return;
        ControlOverlay.Edit(Workspace.History, "delete " + peg.Name,
            r => r.DeletePeg(target.Leg, target.Index));
        // The selection is cleared afterwards because the old index now names the following peg or
        // lies past the end of the leg.
        ControlOverlay.Select(null);
    }

    /// <summary>Moves the selected peg up (−1) or down (+1) within its leg.</summary>
    public void ReorderPeg(int step)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        // The peg's name is read before the edit so the history label names the peg that moves.
        if (ControlOverlay.Selected is not { } target || SelectedPeg() is not { } peg) return;
        ControlOverlay.Edit(Workspace.History, "reorder " + peg.Name,
            r => r.ReorderPeg(target.Leg, target.Index, step));
        // The peg has moved in the list, so its remembered index follows it.
        var moved = Math.Clamp(target.Index + Math.Sign(step), 0,
            (ControlOverlay.Route?.Pegs(target.Leg).Count ?? 1) - 1);
        // Math.Sign limits the shift to one place: on a four-peg leg, index 1 with step +1 becomes
        // 2, and index 3 with step +1 stays clamped at 3.
        ControlOverlay.Select(new PegRef(target.Leg, moved));
    }

    /// <summary>Renames the selected peg, or says why the name is not acceptable.</summary>
    public void RenamePeg()
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        // A blank or whitespace name is ignored silently, with no message.
        if (ControlOverlay.Selected is not { } target || SelectedPeg() is not { } peg
            || string.IsNullOrWhiteSpace(PegNewName)) return;
        try
        {
            // The trimmed name is held in a local so the history label and the edit use exactly
            // the same text.
            var name = PegNewName.Trim();
            ControlOverlay.Edit(Workspace.History, "rename " + peg.Name + " to " + name,
                r => r.RenamePeg(target.Leg, target.Index, name));
            RouteEditMessage = string.Empty;
        }
        catch (ArgumentException e)
        {
            // .NET appends " (Parameter 'name')" to an ArgumentException message when a parameter
            // name is given; splitting on it keeps only the sentence, so "Name in use. (Parameter
            // 'name')" becomes "Name in use.".
            RouteEditMessage = e.Message.Split(" (Parameter", StringSplitOptions.None)[0];
        }
        // Runs after success and failure alike so the message and peg fields reflect the outcome.
        RefreshRoutePanel();
    }

    /// <summary>
    /// Moves the selected peg to the coordinates typed in Easting and Northing. Both must
    /// parse as finite numbers — a stray letter stops the route rather than inventing one.
    /// </summary>
    public bool ApplyPegCoordinates()
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        if (ControlOverlay.Selected is not { } target || SelectedPeg() is not { } peg) return false;
        // Parsing uses the invariant culture with NumberStyles.Float, so "558080.814" and "5.58e5"
        // pass and "558080,814" fails. "NaN" or "Infinity" parse but are then rejected by the
        // finite checks.
        if (!double.TryParse(PegEasting, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var easting)
            || !double.TryParse(PegNorthing, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var northing)
            || !double.IsFinite(easting) || !double.IsFinite(northing))
        {
            // On failure the peg stays where it was and the method returns false.
            RouteEditMessage = "Type the easting and northing as numbers, such as 558080.814.";
            RefreshRoutePanel();
            return false;
        }
        RouteEditMessage = string.Empty;
        // Easting and northing change together in one history step labelled with the peg's name.
        ControlOverlay.Edit(Workspace.History, "edit " + peg.Name + " coordinates",
            r => r.MovePeg(target.Leg, target.Index, new Coordinate(easting, northing)));
        return true;
    }

    /// <summary>Puts every peg back where the generator placed it.</summary>
    public bool ResetRouteToGenerated()
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        // The overlay decides whether a generated route exists; false comes back with an
        // instruction instead of a change.
        var ok = ControlOverlay.ResetToGenerated(Workspace.History);
        RouteEditMessage = ok ? string.Empty
            : "There is no generated route to go back to: generate one in Survey, Control Survey.";
        RefreshRoutePanel();
        return ok;
    }

    /// <summary>
    /// Regenerates the outward route from the current network and stations, replacing the
    /// displayed one — the discarding half of the ManuallyEdited workflow.
    /// </summary>
    public string RegenerateRoute()
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlSurvey);
        var settings = ControlSurvey;
        // Without settings the instruction is returned at once; RouteEditMessage and the panel are
        // not touched on this path.
        if (settings is null) return "Set up the control survey first (Survey, Control Survey).";
        // A temporary ControlSurveyViewModel is built over the live network, points, CRS and plan
        // only to run the generator, and is dropped once its settings are read.
        var model = new ControlSurveyViewModel(Control, SurveyPoints, CoordinateSystem, _precision, settings, PlanSettings);
        // An existing route is regenerated, and with none a fresh traverse is generated. If there
        // is still no route, the model's message is shown and returned.
        if (model.HasRoute) model.RegenerateRoute(); else model.GenerateTraverse();
        if (!model.HasRoute)
        {
            RouteEditMessage = model.RouteMessage;
            RefreshRoutePanel();
            return RouteEditMessage;
        }
        var regenerated = model.ToSettings();
        // The replacement goes through the history, so Undo brings back the route that was
        // discarded.
        ControlOverlay.Replace(Workspace.History, "regenerate route", regenerated);
        RouteEditMessage = model.RouteMessage;
        RefreshRoutePanel();
        return RouteEditMessage;
    }

    /// <summary>The peg the overlay has selected, when it still exists on its leg.</summary>
    private RoutePeg? SelectedPeg()
    {
        // Covers a selection that outlived its peg: after a delete, reorder or regeneration the
        // remembered index can point past the end of the leg.
        if (ControlOverlay.Selected is not { } selected || ControlOverlay.Route is not { } route
            || selected.Index >= route.Pegs(selected.Leg).Count)
            return null;
        return route.Pegs(selected.Leg)[selected.Index];
    }

    private DalveDex.Desktop.Canvas.ControlOverlay CreateControlOverlay()
    {
        // The overlay gets delegates, not the objects, so it always reads the current Control and
        // SurveyPoints. Its theme and paper come from the canvas at creation, and OnThemeApplied
        // keeps them current afterwards.
        var overlay = new DalveDex.Desktop.Canvas.ControlOverlay(() => Control, () => SurveyPoints)
            { DarkTheme = ReferenceEquals(CanvasTheme, RenderTheme.Dark), Paper = CanvasTheme.Background };
        // Overlay edits flow back through the ControlSurvey property, which marks the project
        // dirty. That setter skips reloading when it receives the overlay's own Settings instance,
        // so this handler does not start a loop.
        overlay.SettingsChanged += (_, value) => ControlSurvey = value;
        overlay.Changed += (_, _) => RefreshRoutePanel();
        // Installing the overlay on the workspace is what lets the canvas draw it.
        Workspace.Overlay = overlay;
        return overlay;
    }

    /// <summary>
    /// Replaces the Summary, Nodes and Checks panel text with the state of the current
    /// route. A call made while a refresh is already running is ignored.
    /// </summary>
    private void RefreshRoutePanel()
    {
        // Enter returns null while a refresh is already running, e.g. when a change made during a
        // refresh raises another one; the outer refresh then finishes alone.
        using var guarded = _routePanelGuard.Enter();
        if (guarded is null) return;
        RefreshRoutePanelCore();
    }

    private readonly DalveDex.Core.Diagnostics.ReentryGuard _routePanelGuard =
        new("Route panel refresh", 8);

    private void RefreshRoutePanelCore()
    {
        // The lists are emptied first, so with no route the panel is blank rather than stale.
        RouteSummary.Clear();
        RouteLegs.Clear();
        RouteChecks.Clear();
        var route = ControlOverlay.Route;
        // The route is checked against the leg limit; the report's LimitMetres is used when
        // each leg is described.
        var report = route?.Validate(TraverseRouteGenerator.MaximumLegMetres);
        if (route is not null && report is not null)
        {
            RouteSummary.Add("Entry: " + (route.EntryPoint?.Name ?? "—") + "    Exit: " + (route.ExitPoint?.Name ?? "—"));
            RouteSummary.Add(string.Create(CultureInfo.InvariantCulture, $"NL points: {route.Inbound.Count + route.Outbound.Count}"));
            // A leg counts as valid only when it is under the limit and CrossesCal is false, e.g.
            // "Valid legs: 5 / 7".
            RouteSummary.Add(string.Create(CultureInfo.InvariantCulture, $"Valid legs: {report.Legs.Count(l => l.UnderLimit && !l.CrossesCal)} / {report.Legs.Count}"));
            RouteSummary.Add(string.Create(CultureInfo.InvariantCulture, $"Max leg: {report.LongestMetres:F2} m"));
            RouteSummary.Add("Route status: " + ControlOverlay.EditState);
            RouteSummary.Add("Status: " + (report.IsValid ? "✓ VALID" : "⚠ MANUAL EDIT REQUIRED"));
            foreach (var leg in report.Legs) RouteLegs.Add(leg.Describe(report.LimitMetres));
            foreach (var line in report.Lines) RouteChecks.Add(line);
        }

        // The leg lines are reset on each refresh, so with no peg selected they stay empty.
        PegPreviousLeg = PegNextLeg = string.Empty;
        if (SelectedPeg() is { } peg && report is not null)
        {
            if (!ControlOverlay.IsDragging || string.IsNullOrEmpty(PegEasting))
            {
                PegEasting = peg.Position.Easting.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                PegNorthing = peg.Position.Northing.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }
            // While a peg is being dragged the panel shows where it is going: retyping on
            // the same frame would only fight the drag.
            if (ControlOverlay.IsDragging)
            {
                PegEasting = peg.Position.Easting.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                PegNorthing = peg.Position.Northing.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }
            // The rename box is refilled from the peg on each refresh, so a half-typed new name is
            // replaced by the current one.
            PegNewName = peg.Name;
            // Legs are matched to the peg by name: the first leg ending at it becomes Previous and
            // the first leg starting at it becomes Next.
            if (report.Legs.FirstOrDefault(l => l.To.Name == peg.Name) is { } into)
                PegPreviousLeg = "Previous: " + into.Describe(report.LimitMetres);
            if (report.Legs.FirstOrDefault(l => l.From.Name == peg.Name) is { } off)
                PegNextLeg = "Next: " + off.Describe(report.LimitMetres);
        }

        // These values are computed or have private setters, so their changes are raised by hand
        // after each refresh.
        OnPropertyChanged(nameof(RouteIsValid));
        OnPropertyChanged("IsPegSelected");
        OnPropertyChanged(nameof(SelectedPegName));
        OnPropertyChanged(nameof(PegPreviousLeg));
        OnPropertyChanged(nameof(PegNextLeg));
        OnPropertyChanged(nameof(RouteEditMessage));
        OnPropertyChanged(nameof(CanResetRoute));
    }

    // ----- Coordinate systems ----------------------------------------------------

    /// <summary>The coordinate-system changes made to the project, oldest first.</summary>
    public IReadOnlyList<CrsTransformationRecord> CrsHistory => _metadata.CrsHistory;

    /// <summary>True when the project holds anything with coordinates.</summary>
    public bool HasCoordinates => _surveyPoints.Count > 0 || !Control.IsEmpty || Workspace.Drawing.Entities.Count > 0;

    /// <summary>The project CRS, when the registry knows it.</summary>
    public CoordinateReferenceSystem? ProjectCrs => CrsRegistry.Default.Find(CoordinateSystem);

    /// <summary>The survey points and the control held in the project CRS, by id.</summary>
    public IReadOnlyList<(string, Coordinate)> ProjectCoordinates() =>
        [.. _surveyPoints.Select(p => (p.Id, p.Position)), .. ControlOnProjectCrs().Select(s => (s.Id, s.Position))];

    /// <summary>
    /// Applies a different coordinate system to the project's existing coordinates
    /// ('Relabel CRS'). This does not transform the coordinates — it
    /// reinterprets what the numbers already in the project mean.
    /// </summary>
    public void RelabelCoordinateSystem(string newCrs)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(newCrs);
        if (HasMultipleParcels)
            throw new InvalidOperationException("The CRS of a multi-parcel project cannot be relabelled.");
        // The registry's canonical spelling is stored, so different spellings of one CRS end up
        // identical.
        var canonical = CrsRegistry.Default.Canonical(newCrs);
        // Retag every control point held in the project CRS.
        foreach (var station in ControlOnProjectCrs().ToList())
            Control.Replace(station with { CoordinateSystem = canonical });
        // Control is retagged before CoordinateSystem changes, because ControlOnProjectCrs
        // compares against the current project CRS; ToList fixes that set before Replace edits the
        // network. Stations tagged with another CRS keep their tag.
        CoordinateSystem = canonical;
        _hasUnsavedChanges = true;
        // Nothing here touches the history; the relabel is recorded only through the dirty flag.
        StatusMessage = $"Project CRS set to {canonical}. Coordinates were kept exactly as they were.";
        Workspace.RequestRedraw();
    }

    /// <summary>
    /// Converts every coordinate-bearing item in the project — boundary, survey points
    /// and control stations — from the project CRS to <paramref name="plan"/>'s target.
    /// </summary>
    /// <remarks>
    /// The drawing's entities are remapped through the plan; the boundary leg
    /// annotations are composed again from the converted points when the drawing had
    /// them. The undo history is cleared the same way opening a project clears it.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="plan"/> is null.</exception>
    /// <exception cref="InvalidOperationException">
    /// The plan is <see cref="TransformationPlan.IsAvailable"/> false (callers should
    /// have checked this already and not offered the action).
    /// </exception>
    public CrsTransformationRecord TransformProject(TransformationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (HasMultipleParcels)
            throw new InvalidOperationException("Transforming a multi-parcel project is not supported.");
        // The plan's UnavailableReason becomes the exception message.
        if (!plan.IsAvailable)
            throw new InvalidOperationException(plan.UnavailableReason!);
        // The points are transformed into a new list before anything is replaced, so a failing
        // point transform throws with the survey unchanged.
        var points = ProjectCrsTransformer.TransformPoints(plan, _surveyPoints).ToList();
        // The control set is taken while the old CRS is still current; its count also feeds the
        // record and the status text.
        var control = ControlOnProjectCrs().ToList();
        foreach (var station in ProjectCrsTransformer.TransformControl(plan, control)) Control.Replace(station);
        _surveyPoints.Clear();
        _surveyPoints.AddRange(points);
        // The leg annotations are captured before the remap. They are remapped with everything
        // else and then removed, because their text was composed from the old points.
        var hadBoundaryLegs = Workspace.Drawing.Entities.Any(e => e.LayerName == "DIMENSIONS");
        var legAnnotations = Workspace.Drawing.Entities.Where(e => e.LayerName == "DIMENSIONS").ToList();
        // Control symbols and ties are skipped; _controlContext.Redraw below draws them again from
        // the transformed network.
        foreach (var entity in Workspace.Drawing.Entities.Where(e =>
                     e is not CadControlPoint and not CadControlConnection))
            entity.Remap(c => ProjectCrsTransformer.Transform(plan, c));
        // Annotations are rebuilt only if the drawing had them and three or more points remain. A
        // scratch CadDrawing receives the full composition and only its DIMENSIONS entities are
        // copied across, so the remapped boundary and points are not drawn twice.
        if (hadBoundaryLegs && points.Count >= 3)
        {
            foreach (var old in legAnnotations) Workspace.Drawing.Remove(old);
            var rebuilt = new CadDrawing();
            new DrawingComposer(_precision).Compose(rebuilt, new SurveyBoundary(points), true);
            Workspace.Drawing.AddRange(rebuilt.Entities.Where(e => e.LayerName == "DIMENSIONS"));
        }
        _controlContext.Redraw();
        // The history is cleared after the data changes, so undo starts from the transformed
        // project.
        Workspace.History.Clear();
        // The description counts what was converted, e.g. "Project (12 points, 3 control)", and
        // the record is stamped with local time and offset.
        var record = CrsTransformationRecord.From(plan,
            $"Project ({points.Count} points, {control.Count} control)", DateTimeOffset.Now);
        _metadata.CrsHistory.Add(record);
        // The CRS label changes last, after everything that reads the old one; the generated
        // callback then passes it to the workspace.
        CoordinateSystem = plan.TargetName;
        _hasUnsavedChanges = true;
        Workspace.ZoomExtent();
        UpdateScaleText();
        ShowSurveySummary();
        StatusMessage = $"Transformed {points.Count} points and {control.Count} control stations to {plan.TargetName}.";
        Workspace.RequestRedraw();
        return record;
    }

    /// <summary>
    /// The plan-settings half of the project (title-block fields). Setting it marks the
    /// project dirty, the same way every other metadata change does there.
    /// </summary>
    public PlanSettings? PlanSettings
    {
        get => _metadata.PlanSettings;
        set
        {
            // Two checks avoid a false dirty flag. The same reference, or two nulls, return at
            // once. Otherwise both values are serialized to JSON and compared as text, so a
            // separate copy with the same values also counts as no change.
            if (value == _metadata.PlanSettings) return;
            if (System.Text.Json.JsonSerializer.Serialize(value)
                == System.Text.Json.JsonSerializer.Serialize(_metadata.PlanSettings)) return;
            _metadata.PlanSettings = value;
            if (value is not null)
            {
                // Only a non-blank project name is copied to the metadata and title. Client,
                // location, surveyor and plan number are copied even when empty, and a null value
                // leaves them as they were.
                if (!string.IsNullOrWhiteSpace(value.ProjectName))
                {
                    _metadata.Name = value.ProjectName;
                    ProjectName = value.ProjectName;
                }
                _metadata.Client = value.Client;
                _metadata.Location = value.Location;
                _metadata.Surveyor = value.Surveyor;
                _metadata.PlanNumber = value.PlanNumber;
            }
            _hasUnsavedChanges = true;
        }
    }

    /// <summary>The estate layout descriptor, stored verbatim with the project.</summary>
    public DalveDex.CAD.Estate.EstateLayout EstateLayout
    {
        get => _metadata.EstateLayout;
        set
        {
            // Only writing is licensed; reading the layout is not gated.
            DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.EstateLayout);
            _metadata.EstateLayout = value;
            _hasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Stored with the project; any write, even of an equal value, marks the project dirty.
    /// </summary>
    public CompositeSessionSettings CompositeSession
    {
        get => _metadata.CompositeSession;
        set
        {
            _metadata.CompositeSession = value;
            _hasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// The control-survey mapping settings. Marks the project dirty on change, the same
    /// way every other metadata write here does.
    /// </summary>
    public DalveDex.Data.Project.ControlSurveySettings? ControlSurvey
    {
        get => _metadata.ControlSurvey;
        set
        {
            _metadata.ControlSurvey = value;
            _hasUnsavedChanges = true;
            // The overlay reloads only if it exists and holds a different instance. The overlay's
            // own SettingsChanged handler passes its Settings back here, and this check stops that
            // call from reloading it.
            if (_controlOverlay is not null && !ReferenceEquals(_controlOverlay.Settings, value))
                _controlOverlay.Load(value);
        }
    }

    /// <summary>Records a transformation that happened outside <see cref="TransformProject"/>.</summary>
    public void RecordCrsTransformation(CrsTransformationRecord record)
    {
        // Appends to the CRS history and marks the project dirty; the coordinates themselves are
        // not touched.
        ArgumentNullException.ThrowIfNull(record);
        _metadata.CrsHistory.Add(record);
        _hasUnsavedChanges = true;
    }

    /// <summary>The control points that carry their coordinates in the project CRS — the only ones a transform takes.</summary>
    private IEnumerable<ControlPoint> ControlOnProjectCrs() =>
        Control.Points.Where(s => s.AgreesWith(CoordinateSystem)
            || CrsRegistry.Default.AreSame(s.CoordinateSystem, CoordinateSystem));

    // ----- Project state -----------------------------------------------------------

    private readonly List<SurveyPoint> _surveyPoints = [];
    /// <summary>
    /// Replaced wholesale by NewProject and ApplyProject. CrsHistory, PlanSettings, ControlSurvey,
    /// EstateLayout and the parcel catalogue all live inside it.
    /// </summary>
    private ProjectMetadata _metadata = new();

    /// <summary>
    /// One view model per drawing layer, added whenever code here creates a layer; the layers panel
    /// binds to this collection.
    /// </summary>
    public ObservableCollection<LayerViewModel> Layers { get; } = [];
    public ObservableCollection<PropertyGroup> Properties { get; } = [];

    /// <summary>
    /// "Not set" is the marker for no CRS; NewProject, ApplyImport and CurrentBasemap write or test
    /// this exact text.
    /// </summary>
    [ObservableProperty] private string coordinateSystem = "Not set";
    [ObservableProperty] private string cursorEasting = "—";
    [ObservableProperty] private string cursorNorthing = "—";
    [ObservableProperty] private string scaleText = "—";
    [ObservableProperty] private string statusMessage = "Ready. Create a new project or open an existing project to begin.";
    [ObservableProperty] private bool showGrid = true;
    [ObservableProperty] private bool showCrosshair = true;
    [ObservableProperty] private bool showPointLabels = true;
    [ObservableProperty] private bool snapEnabled = true;

    public MainViewModel(ThemeManager themeManager, PrecisionPolicy precision, ILogger<MainViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(themeManager);
        ArgumentNullException.ThrowIfNull(precision);
        ArgumentNullException.ThrowIfNull(logger);
        _themeManager = themeManager;
        _precision = precision;
        _logger = logger;
        // Backing fields are assigned directly, so the generated change callbacks do not run
        // during construction.
        themeName = themeManager.Current.ToString();
        canvasTheme = themeManager.Current == AppTheme.Dark ? RenderTheme.Dark : RenderTheme.Light;
        themeManager.Changed += (_, applied) => OnThemeApplied(applied);
        // The readout resolves the CRS and control stations through delegates, so it always sees
        // the current CoordinateSystem and Control.
        _readout = new PropertyReadout(precision, () => CoordinateSystem, id => Control.Find(id));

        var drawing = new CadDrawing();
        // Default styles go onto the fresh drawing before the workspace is built; the loop below
        // then creates a view model for each layer the drawing holds at that point.
        ApplyDefaultLayerStyles(drawing);
        Workspace = new CanvasWorkspace(drawing) { Readout = _readout };
        // OnSelectionChanged refills Properties, and the second handler updates the status-bar
        // texts.
        Workspace.SelectionChanged += OnSelectionChanged;
        Workspace.SelectionChanged += (_, _) => StatusChanged();
        Workspace.CursorMoved += OnCursorMoved;
        Workspace.MeasurementChanged += OnMeasurementChanged;
        Workspace.ActiveToolChanged += OnActiveToolChanged;
        // History changes drive undo and redo availability and the Properties panel through
        // OnHistoryChanged.
        Workspace.History.Changed += OnHistoryChanged;
        Workspace.PlotChanged += (_, _) => RefreshCommandPrompt();
        ApplyControlLayerStyles(drawing);
        // The control context draws into the same drawing and reads the survey points through a
        // delegate, so it follows imports and parcel switches.
        _controlContext = new ControlContext(Control, drawing, () => _surveyPoints,
            new ControlDrawingOptions("Triangle", default(ControlLabelMode)));
        foreach (var layer in drawing.Layers)
            Layers.Add(new LayerViewModel(layer, Workspace.RequestRedraw));

        // Assigning ShowGrid through the property runs OnShowGridChanged only when the saved value
        // differs from the initial true.
        var settings = UserSettings.Load(AppPaths.CreateDefault().Settings);
        ShowGrid = settings.ShowGridByDefault;
        Workspace.PointPrefix = PointPrefixOf(settings);
        // An environment variable, when set, takes precedence over the saved key; the other two
        // credentials come only from environment variables and are empty otherwise.
        Workspace.BasemapLayer.ApiKey = Environment.GetEnvironmentVariable("BRIDADEX_GOOGLE_MAPS_KEY") ?? settings.GoogleMapsApiKey;
        Workspace.BasemapLayer.EsriToken = Environment.GetEnvironmentVariable("BRIDADEX_ESRI_TOKEN") ?? string.Empty;
        Workspace.BasemapLayer.OsmKey = Environment.GetEnvironmentVariable("BRIDADEX_STADIA_MAPS_KEY") ?? string.Empty;
        Workspace.BasemapLayer.Opacity = settings.BasemapOpacity;
        // The saved basemap name is parsed without regard to case; an unknown or empty name keeps
        // the layer's own default type.
        if (Enum.TryParse<BasemapType>(settings.DefaultBasemap, true, out var basemap))
            Workspace.BasemapLayer.Type = basemap;
        // The initial "Not set" is passed on explicitly, since assigning the backing field did not
        // run OnCoordinateSystemChanged.
        Workspace.ProjectCrs = CoordinateSystem;
        // Only non-empty basemap statuses reach the status bar, so a cleared layer status does not
        // blank the last message.
        Workspace.BasemapLayer.StatusChanged += (_, _) =>
        {
            if (!string.IsNullOrEmpty(Workspace.BasemapLayer.Status))
                StatusMessage = Workspace.BasemapLayer.Status;
        };
    }

    public CanvasWorkspace Workspace { get; }

    public LayersPanelViewModel LayersPanel => _layersPanel ??= new LayersPanelViewModel(Layers);

    /// <summary>
    /// With no project name the title is the bare application name.
    /// </summary>
    public string WindowTitle => ProjectName is not null ? ProjectName + " — BRIDADEX" : "BRIDADEX";

    public bool HasProperties => Properties.Count > 0;

    public bool CanUndo => Workspace.History.CanUndo;

    public bool CanRedo => Workspace.History.CanRedo;

    /// <summary>
    /// The underscore marks the menu access key, and the history's description is appended when
    /// present, e.g. "_Undo Import site.dxf".
    /// </summary>
    public string UndoText => Workspace.History.UndoDescription is { } description ? "_Undo " + description : "_Undo";

    public string RedoText => Workspace.History.RedoDescription is { } description ? "_Redo " + description : "_Redo";

    // ----- Basemap -----------------------------------------------------------------

    public BasemapType CurrentBasemap
    {
        get => Workspace.BasemapLayer.Type;
        set
        {
            // Setting the current type again returns early, so nothing is saved or reported.
            if (Workspace.BasemapLayer.Type == value) return;
            Workspace.BasemapLayer.Type = value;
            // All six Is… flags are raised so the menu's checked item follows.
            OnPropertyChanged(nameof(CurrentBasemap));
            OnPropertyChanged(nameof(IsBasemapOff));
            OnPropertyChanged(nameof(IsBasemapSatellite));
            OnPropertyChanged(nameof(IsBasemapRoadmap));
            OnPropertyChanged(nameof(IsBasemapNasa));
            OnPropertyChanged(nameof(IsBasemapEsri));
            OnPropertyChanged(nameof(IsBasemapOpenStreetMap));
            // The settings file is reread, one field is changed with a record copy, and the result
            // is written back, so other saved settings are kept.
            var settingsPath = AppPaths.CreateDefault().Settings;
            (UserSettings.Load(settingsPath) with { DefaultBasemap = value.ToString() }).Save(settingsPath);
            // If the layer reports itself inactive after the change, its own status text replaces
            // the generic message.
            if (value != BasemapType.Off && !Workspace.BasemapLayer.IsActive)
            {
                StatusMessage = Workspace.BasemapLayer.Status;
                return;
            }
            // A blank CRS or "Not set" both lead to the message asking for a CRS.
            if (value != BasemapType.Off
                && (string.IsNullOrWhiteSpace(CoordinateSystem) || CoordinateSystem == "Not set"))
            {
                StatusMessage = $"{value} basemap enabled. Set project Coordinate Reference System (CRS) to align tiles.";
                return;
            }
            StatusMessage = value switch
            {
                BasemapType.Satellite => "Google Satellite basemap enabled.",
                BasemapType.Roadmap => "Google Roadmap basemap enabled.",
                BasemapType.Nasa => "NASA Blue Marble enabled — coarse regional reference, not current parcel-resolution imagery.",
                BasemapType.Esri => "Esri World Imagery enabled.",
                BasemapType.OpenStreetMap => "OpenStreetMap streets enabled.",
                _ => "Basemap disabled.",
            };
        }
    }

    public bool IsBasemapOff => CurrentBasemap == BasemapType.Off;
    public bool IsBasemapNasa => CurrentBasemap == BasemapType.Nasa;
    public bool IsBasemapSatellite => CurrentBasemap == BasemapType.Satellite;
    public bool IsBasemapRoadmap => CurrentBasemap == BasemapType.Roadmap;
    public bool IsBasemapEsri => CurrentBasemap == BasemapType.Esri;
    public bool IsBasemapOpenStreetMap => CurrentBasemap == BasemapType.OpenStreetMap;

    /// <summary>The basemap opacity as a percentage; saved with the user settings.</summary>
    public double BasemapOpacity
    {
        // The layer holds a 0–1 fraction and this property shows a percentage: 60 here becomes 0.6
        // on the layer and is saved as 0.6.
        get => Workspace.BasemapLayer.Opacity * 100;
        set
        {
            Workspace.BasemapLayer.Opacity = value / 100;
            OnPropertyChanged(nameof(BasemapOpacity));
            var settingsPath = AppPaths.CreateDefault().Settings;
            (UserSettings.Load(settingsPath) with { BasemapOpacity = Workspace.BasemapLayer.Opacity }).Save(settingsPath);
        }
    }

    [RelayCommand]
    private void SetBasemap(string typeName)
    {
        // Names are matched without regard to case; an unknown name does nothing.
        if (Enum.TryParse<BasemapType>(typeName, true, out var type))
            CurrentBasemap = type;
    }

    /// <summary>Reads the basemap keys and the point prefix again after the settings have changed.</summary>
    public void ReloadBasemapSettings()
    {
        // Settings are reread from disk with the constructor's precedence of environment variables
        // over the saved key; opacity and basemap type are not changed here.
        var settings = UserSettings.Load(AppPaths.CreateDefault().Settings);
        Workspace.PointPrefix = PointPrefixOf(settings);
        Workspace.BasemapLayer.ApiKey = Environment.GetEnvironmentVariable("BRIDADEX_GOOGLE_MAPS_KEY") ?? settings.GoogleMapsApiKey;
        Workspace.BasemapLayer.EsriToken = Environment.GetEnvironmentVariable("BRIDADEX_ESRI_TOKEN") ?? string.Empty;
        Workspace.BasemapLayer.OsmKey = Environment.GetEnvironmentVariable("BRIDADEX_STADIA_MAPS_KEY") ?? string.Empty;
        OnPropertyChanged(nameof(CurrentBasemap));
        OnPropertyChanged(nameof(IsBasemapOff));
        OnPropertyChanged(nameof(IsBasemapSatellite));
        OnPropertyChanged(nameof(IsBasemapRoadmap));
        Workspace.RequestRedraw();
    }

    /// <summary>The prefix new canvas points are numbered under; P when none is set.</summary>
    private static string PointPrefixOf(UserSettings settings) =>
        string.IsNullOrWhiteSpace(settings.DefaultPointPrefix) ? "P" : settings.DefaultPointPrefix.Trim();

    // ----- Theme and view commands -------------------------------------------------

    [RelayCommand]
    private void ToggleTheme() => _themeManager.Toggle();

    public ThemeManager Themes => _themeManager;

    /// <summary>
    /// Handles ThemeManager.Changed, including after ToggleTheme. It updates the theme name and the
    /// canvas palette, and the overlay's inks when the overlay exists, then redraws.
    /// </summary>
    private void OnThemeApplied(AppTheme applied)
    {
        ThemeName = applied.ToString();
        CanvasTheme = applied == AppTheme.Dark ? RenderTheme.Dark : RenderTheme.Light;
        // The route overlay's inks and halo follow the canvas, as they do in the control survey window.
        if (_controlOverlay is { } overlay) { overlay.DarkTheme = applied == AppTheme.Dark; overlay.Paper = CanvasTheme.Background; }
        Workspace.RequestRedraw();
        LogThemeSwitched(_logger, applied);
    }

    /// <summary>
    /// Setting ActiveTool runs the generated OnActiveToolChanged, which enforces the licence and
    /// passes the tool to the workspace.
    /// </summary>
    [RelayCommand]
    private void SelectTool(SurveyTool tool) => ActiveTool = tool;

    [RelayCommand]
    private void ZoomExtent()
    {
        // The scale text is recomputed after each zoom command because it is only updated when
        // code here asks for it.
        Workspace.ZoomExtent();
        UpdateScaleText();
    }

    [RelayCommand]
    private void ZoomSelection()
    {
        Workspace.ZoomSelection();
        UpdateScaleText();
    }

    [RelayCommand]
    private void ZoomIn()
    {
        Workspace.ZoomIn();
        UpdateScaleText();
    }

    [RelayCommand]
    private void ZoomOut()
    {
        Workspace.ZoomOut();
        UpdateScaleText();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Both the selection and any half-finished tool operation are dropped.
        Workspace.ClearSelection();
        Workspace.CancelPending();
    }

    [RelayCommand]
    private void SelectAll() => Workspace.SelectAll();

    /// <summary>
    /// The generated UndoCommand is enabled by CanUndo; OnHistoryChanged re-queries it so the menu
    /// follows the history.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        var description = Workspace.Undo();
        // A null description means nothing was undone, and the status line is left alone.
        if (description is not null) StatusMessage = "Undid: " + description + ".";
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        var description = Workspace.Redo();
        if (description is not null) StatusMessage = "Redid: " + description + ".";
    }

    [RelayCommand]
    private void DeleteSelection() => Workspace.DeleteSelection();

    /// <summary>
    /// Notifies the four history-derived properties and re-evaluates both commands. With nothing
    /// selected the Properties panel returns to the survey area; otherwise the selection is
    /// described again, because an undo may have changed the selected entities.
    /// </summary>
    private void OnHistoryChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoText));
        OnPropertyChanged(nameof(RedoText));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        if (Workspace.Selection.Count == 0)
        {
            ShowSurveySummary();
            return;
        }
        OnSelectionChanged(this, EventArgs.Empty);
    }

    public string? ProjectPath { get; private set; }

    /// <summary>
    /// Dirty when the flag for changes outside the history is set or the history itself reports
    /// changes since it was last marked clean.
    /// </summary>
    public bool IsDirty => _hasUnsavedChanges || Workspace.History.IsDirty;

    public IReadOnlyList<SurveyPoint> SurveyPoints => _surveyPoints;

    public ControlContext ControlContext => _controlContext;

    public bool HasControl => !Control.IsEmpty;

    // ----- Control points ----------------------------------------------------------

    /// <summary>Adds control stations to the project as one undoable step.</summary>
    public void AddControl(IReadOnlyList<ControlPoint> stations)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlTools);
        ArgumentNullException.ThrowIfNull(stations);
        // An empty list leaves the history, status and drawing untouched.
        if (stations.Count == 0) return;
        // The whole batch is one command, so one undo removes every station added here.
        Workspace.History.Execute(new AddControlPointsCommand(_controlContext, stations));
        // HasControl is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(HasControl));
        StatusMessage = stations.Count == 1
            ? "Control point " + stations[0].Id + " added."
            : $"{stations.Count} control points added.";
        Workspace.RequestRedraw();
    }

    /// <summary>Replaces an existing control station by id as one undoable step, so
    /// Properties edits to a station can be undone with Ctrl+Z.</summary>
    public void UpdateControl(ControlPoint station)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlTools);
        ArgumentNullException.ThrowIfNull(station);
        // The station count is unchanged by an edit, so HasControl is not raised here.
        Workspace.History.Execute(new EditControlPointCommand(_controlContext, station));
        StatusMessage = $"Control point {station.Id} updated.";
        Workspace.RequestRedraw();
    }

    /// <summary>
    /// Withdraws and/or adds control connections in one undoable step — the inspector's
    /// reconciliation yields a pair that belongs together (remove the others, create this
    /// one), and undo must bring the old tie back along with it.
    /// </summary>
    public void ApplyControlConnections(
        IReadOnlyList<ControlTie> toAdd, IReadOnlyList<ControlTie> toRemove)
    {
        DalveDex.Licensing.LicenseGate.Demand(DalveDex.Licensing.LicensedFeature.ControlTools);
        ArgumentNullException.ThrowIfNull(toAdd);
        ArgumentNullException.ThrowIfNull(toRemove);
        // Removal runs before addition. Each is its own history command and runs only when its
        // list is non-empty.
        if (toRemove.Count > 0)
            Workspace.History.Execute(new RemoveControlTieCommand(_controlContext, toRemove));
        if (toAdd.Count > 0)
            Workspace.History.Execute(new AddControlTieCommand(_controlContext, toAdd));
        // The status is chosen from both counts: (0,0) reports no change, (2,0) gives "2 control
        // connections added." and (2,1) gives "2 control connections added, 1 withdrawn.".
        StatusMessage = (toAdd.Count, toRemove.Count) switch
        {
            (0, 0) => "No connections were changed.",
            (_, 0) => $"{toAdd.Count} control connections added.",
            (0, _) => $"{toRemove.Count} control connections withdrawn.",
            _ => $"{toAdd.Count} control connections added, {toRemove.Count} withdrawn.",
        };
        Workspace.RequestRedraw();
    }

    /// <summary>The next free "C" number for a new control point (C01, C02, …).</summary>
    public string NextControlId()
    {
        // Only ids longer than one character that start with C or c and whose rest parses as an
        // integer count. C01, c07 and C12A give a highest of 7 and the result "C08". The format
        // pads to two digits, so C99 is followed by "C100", and with no matching ids the result is
        // "C01".
        var highest = 0;
        foreach (var station in Control.Points)
        {
            if (station.Id.Length > 1 && char.ToUpperInvariant(station.Id[0]) == 'C'
                && int.TryParse(station.Id.AsSpan(1), out var number))
                highest = Math.Max(highest, number);
        }
        return $"C{highest + 1:00}";
    }

    // ----- Project files -----------------------------------------------------------

    public void NewProject()
    {
        // Data, metadata and history are reset before the drawing is cleared; the overlay, if it
        // exists, is emptied with null settings.
        _surveyPoints.Clear();
        Control.Clear();
        _metadata = new ProjectMetadata();
        Workspace.History.Clear();
        _controlOverlay?.Load(null);
        _hasUnsavedChanges = false;
        Workspace.ClearSelection();
        Workspace.CancelPending();
        Workspace.Drawing.Clear();
        ProjectPath = null;
        ProjectName = null;
        CoordinateSystem = "Not set";
        Properties.Clear();
        OnPropertyChanged(nameof(HasProperties));
        StatusMessage = "New project. Import coordinates to begin.";
        Workspace.RequestRedraw();
    }

    /// <summary>Opens a project file; returns the reason when it cannot be read.</summary>
    public string? OpenProject(string path)
    {
        // Only ProjectFormatException becomes a returned message; other exception types propagate
        // to the caller.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        SurveyProject project;
        try
        {
            project = ProjectStore.Load(path);
        }
        catch (ProjectFormatException e)
        {
            return e.Message;
        }
        // The file is read in full before any state is touched, so a format error leaves the
        // current project open.
        ApplyProject(path, project);
        return null;
    }

    /// <summary>
    /// Replaces the in-memory project with a loaded one in a fixed order: data and metadata first,
    /// then history and selection, then the drawing, camera and panels.
    /// </summary>
    internal void ApplyProject(string path, SurveyProject project)
    {
        _surveyPoints.Clear();
        _surveyPoints.AddRange(project.Points);
        Control.Clear();
        // Stations, links and ties are added in that order from the saved network.
        foreach (var station in project.Control.Points) Control.Add(station);
        foreach (var link in project.Control.Links) Control.AddLink(link);
        foreach (var tie in project.Control.Ties) Control.AddTie(tie);
        _metadata = project.Metadata;
        // The history is cleared with the data swap, so no undo reaches back into the previous
        // project.
        Workspace.History.Clear();
        _hasUnsavedChanges = false;
        Workspace.ClearSelection();
        Workspace.CancelPending();
        Workspace.Drawing.Clear();
        // Saved layers are matched by name. Missing ones are created together with a view model,
        // and existing ones keep their object and take the saved style and flags.
        foreach (var saved in project.Drawing.Layers)
        {
            if (!Workspace.Drawing.HasLayer(saved.Name))
            {
                Workspace.Drawing.AddLayer(new CadLayer(saved.Name));
                Layers.Add(new LayerViewModel(Workspace.Drawing.Layer(saved.Name), Workspace.RequestRedraw));
            }
            var layer = Workspace.Drawing.Layer(saved.Name);
            layer.IsVisible = saved.IsVisible;
            layer.IsLocked = saved.IsLocked;
            layer.IsSelectable = saved.IsSelectable;
            layer.Opacity = saved.Opacity;
            layer.LineStyle = saved.LineStyle;
            layer.LineWidth = saved.LineWidth;
            layer.Colour = saved.Colour;
            layer.TextSize = saved.TextSize;
        }
        // Saved control symbols and ties are left out; _controlContext.Redraw draws them again
        // from the loaded network.
        Workspace.Drawing.AddRange(project.Drawing.Entities.Where(e =>
            e is not CadControlPoint and not CadControlConnection));
        _controlContext.Redraw();
        OnPropertyChanged(nameof(HasControl));
        ProjectPath = path;
        ProjectName = project.Metadata.Name;
        CoordinateSystem = project.Metadata.CoordinateSystem;
        // A saved view restores the zoom and then the centre; without one the view fits the
        // drawing.
        if (project.View is { } view)
        {
            Workspace.Camera.SetZoom(view.PixelsPerMetre);
            Workspace.Camera.CentreOn(new Coordinate(view.CentreEasting, view.CentreNorthing));
        }
        else Workspace.ZoomExtent();
        UpdateScaleText();
        ShowSurveySummary();
        // Loaded after _metadata has been replaced, so an existing overlay shows this project's
        // control-survey settings.
        _controlOverlay?.Load(_metadata.ControlSurvey);
        StatusMessage = $"Opened {project.Metadata.Name} — {project.Points.Count} points.";
        Workspace.RequestRedraw();
        LogProjectOpened(_logger, path);
    }

    /// <summary>Saves the project; returns the reason when it cannot be written.</summary>
    public string? SaveProject(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // With no project name the file name without its extension is used.
        _metadata.Name = ProjectName ?? Path.GetFileNameWithoutExtension(path);
        _metadata.CoordinateSystem = CoordinateSystem;
        // The live metadata, control network and drawing are passed to the store, together with
        // the current camera centre and zoom.
        var project = new SurveyProject
        {
            Metadata = _metadata,
            Control = Control,
            Drawing = Workspace.Drawing,
            View = new ViewState(Workspace.Camera.Centre.Easting, Workspace.Camera.Centre.Northing, Workspace.Camera.PixelsPerMetre),
        };
        project.Points.AddRange(_surveyPoints);
        try
        {
            ProjectStore.Save(project, path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
        {
            // Only I/O, access and SQLite errors become a returned message; the clean-up below is
            // skipped, so the project stays dirty.
            return e.Message;
        }
        ProjectPath = path;
        ProjectName = _metadata.Name;
        // Both halves of IsDirty are reset, and only after the write has succeeded.
        Workspace.History.MarkClean();
        _hasUnsavedChanges = false;
        StatusMessage = "Saved to " + Path.GetFileName(path) + ".";
        LogProjectSaved(_logger, path);
        return null;
    }

    private void ShowSurveySummary()
    {
        Properties.Clear();
        // An area is shown only for three or more points; fewer leave the panel empty.
        if (_surveyPoints.Count >= 3)
            Properties.Add(_readout.MeasureArea([.. _surveyPoints.Select(p => p.Position)]));
        OnPropertyChanged(nameof(HasProperties));
    }

    // ----- Coordinate import -------------------------------------------------------

    /// <summary>
    /// Replaces the survey with imported points, joined into a boundary when asked and
    /// when there are enough of them.
    /// </summary>
    public void ApplyImport(IReadOnlyList<SurveyPoint> points, string coordinateSystemName, bool connect,
        bool annotateLegs, ValidationReport report, string sourceName)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(report);
        if (HasMultipleParcels)
            throw new InvalidOperationException("Use Parcel Manager to add geometry to a multi-parcel project.");
        // The order is fixed before any state changes, working on the caller's list.
        if (connect) points = OrderImportedBoundary(points, coordinateSystemName);
        Workspace.ClearSelection();
        Workspace.CancelPending();
        // An import replaces the drawing, survey points, control network and any parcel catalogue,
        // not just the points.
        Workspace.Drawing.Clear();
        _surveyPoints.Clear();
        _surveyPoints.AddRange(points);
        // Dropping the catalogue makes the project single-parcel again.
        _metadata.Parcels = null;
        _hasUnsavedChanges = true;
        Control.Clear();
        OnPropertyChanged(nameof(HasControl));
        // A blank CRS name becomes "Not set"; ProjectName is taken from the source only when none
        // is set yet.
        CoordinateSystem = string.IsNullOrWhiteSpace(coordinateSystemName) ? "Not set" : coordinateSystemName;
        ProjectName ??= sourceName;
        Properties.Clear();
        // With no points the drawing stays empty and the camera is not moved.
        if (points.Count == 0)
        {
            StatusMessage = "Nothing was imported — the file held no usable coordinates.";
            OnPropertyChanged(nameof(HasProperties));
            Workspace.RequestRedraw();
            return;
        }

        // Joining needs both the request and at least three points; two connected points are drawn
        // as plain points and no area is shown.
        var boundaryDrawn = connect && points.Count >= 3;
        if (boundaryDrawn)
        {
            var boundary = new SurveyBoundary(points);
            new DrawingComposer(_precision).Compose(Workspace.Drawing, boundary, annotateLegs);
            Properties.Add(_readout.MeasureArea(boundary.Coordinates));
        }
        else DrawingComposer.ComposePoints(Workspace.Drawing, points, "POINTS");
        Workspace.ZoomExtent();
        UpdateScaleText();
        OnPropertyChanged(nameof(HasProperties));
        StatusMessage = BuildImportSummary(points.Count, boundaryDrawn, report);
        LogImported(_logger, points.Count, sourceName);
    }

    /// <summary>
    /// Adds a reviewed parcel to the project: as a further project parcel when the
    /// project already has a boundary in a projected CRS, otherwise onto the drawing.
    /// </summary>
    public void AppendReviewedParcel(IReadOnlyList<SurveyPoint> points, string coordinateSystemName, bool closed)
    {
        // CRS names must match exactly (ordinal), so even an equivalent spelling is refused here,
        // while AddProjectParcel compares through the registry.
        if (!string.Equals(CoordinateSystem, coordinateSystemName, StringComparison.Ordinal))
            throw new InvalidOperationException("Parcel CRS differs from the project. An explicit transformation is required.");
        // Any validation problem rejects the whole parcel before anything is drawn.
        if (ImportGeometryValidation.Problems(points).Count > 0)
            throw new InvalidOperationException("The additional parcel has unresolved geometry discrepancies.");
        // A closed parcel joins the catalogue only when the project already has a boundary in a
        // known projected CRS; its name counts the parcels plus one, e.g. "Parcel 3" when two
        // exist.
        if (closed && _surveyPoints.Count >= 3
            && CrsRegistry.Default.Find(CoordinateSystem)?.Kind == CrsKind.Projected)
        {
            AddProjectParcel($"Parcel {ProjectParcels.Count + 1}", coordinateSystemName, points);
            return;
        }
        // Otherwise the geometry is composed straight into the drawing, with leg annotations when
        // closed, outside the history; only the dirty flag records it.
        if (closed)
            new DrawingComposer(_precision).Compose(Workspace.Drawing, new SurveyBoundary(points), true);
        else
            DrawingComposer.ComposePoints(Workspace.Drawing, points, "POINTS");
        _hasUnsavedChanges = true;
        Workspace.ZoomExtent();
        Workspace.RequestRedraw();
    }

    /// <summary>
    /// Turns a clean boundary in a projected CRS that runs anticlockwise round, so that it
    /// runs clockwise from its first corner. Anything doubtful is returned as it came.
    /// </summary>
    private static IReadOnlyList<SurveyPoint> OrderImportedBoundary(IReadOnlyList<SurveyPoint> points, string crs)
    {
        // Fewer than three points, a CRS not known as projected, an invalid position or a
        // non-default Kind all return the points unchanged.
        if (points.Count < 3 || CrsRegistry.Default.Find(crs)?.Kind != CrsKind.Projected
            || points.Any(p => !p.Position.IsValid || p.Kind != default))
            return points;
        // A closing point that repeats the first is dropped only when more than three points are
        // given: A, B, C, A becomes A, B, C.
        if (points.Count > 3 && points[0] == points[points.Count - 1])
            points = points.Take(points.Count - 1).ToArray();
        var coordinates = points.Select(p => p.Position).ToArray();
        // Only a ring with positive signed area, all-distinct corners and no self-intersection is
        // reordered.
        if (TraverseLoop.SignedArea(coordinates) <= 0
            || coordinates.Distinct().Count() != coordinates.Length
            || SurveyDataValidator.SelfIntersects(coordinates))
            return points;
        // The first corner stays in place and the rest are reversed, so A, B, C, D becomes A, D,
        // C, B: the same ring travelled the other way.
        return [points[0], .. points.Skip(1).Reverse()];
    }

    private static string BuildImportSummary(int pointCount, bool boundaryDrawn, ValidationReport report)
    {
        // Example: 10 points joined, with 2 errors and no warnings, gives "10 points imported and
        // joined into a boundary. 2 rows could not be read and were skipped.".
        var summary = boundaryDrawn
            ? $"{pointCount} points imported and joined into a boundary."
            : $"{pointCount} points imported.";
        if (report.ErrorCount > 0 && report.WarningCount > 0)
            return $"{summary} {report.ErrorCount} rows were skipped and {report.WarningCount} warnings were raised.";
        if (report.ErrorCount > 0)
            return $"{summary} {report.ErrorCount} rows could not be read and were skipped.";
        if (report.WarningCount <= 0)
            return summary;
        return $"{summary} {report.WarningCount} warnings were raised — see the import report.";
    }

    private static void ApplyControlLayerStyles(CadDrawing drawing)
    {
        // Styles the control symbol and tie layers; it runs after the workspace is built and
        // before the control context draws onto them.
        var control = drawing.Layer("CONTROL");
        control.Colour = RgbaColor.Parse("#B91C1C");
        control.LineWidth = 1.4;
        control.TextSize = 11.5;
        var ties = drawing.Layer("CONTROL TIES");
        ties.Colour = RgbaColor.Parse("#9A3412");
        ties.LineWidth = 1;
        ties.LineStyle = LineStyle.Dashed;
    }

    private static void ApplyDefaultLayerStyles(CadDrawing drawing)
    {
        // Fixed colours, widths and text sizes for the survey layers, applied to the fresh drawing
        // in the constructor.
        drawing.Layer("BOUNDARY").Colour = RgbaColor.Parse("#C2410C");
        drawing.Layer("BOUNDARY").LineWidth = 1.8;
        drawing.Layer("POINTS").Colour = RgbaColor.Parse("#0F766E");
        drawing.Layer("LABELS").Colour = RgbaColor.Parse("#334155");
        drawing.Layer("LABELS").TextSize = 11.5;
        drawing.Layer("DIMENSIONS").Colour = RgbaColor.Parse("#6B21A8");
        drawing.Layer("DIMENSIONS").TextSize = 10;
        drawing.Layer("CONTROL").Colour = RgbaColor.Parse("#B91C1C");
        drawing.Layer("ANNOTATIONS").Colour = RgbaColor.Parse("#1D4ED8");
    }

    // ----- Canvas events -----------------------------------------------------------

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // The panel is rebuilt from the current selection each time; an empty selection can leave
        // it empty.
        Properties.Clear();
        foreach (var group in _readout.DescribeSelection(Workspace.SelectedEntities()))
            Properties.Add(group);
        OnPropertyChanged(nameof(HasProperties));
    }

    /// <summary>
    /// A measurement tool reports its running result as one group, and null clears the panel.
    /// </summary>
    private void OnMeasurementChanged(object? sender, PropertyGroup? group)
    {
        Properties.Clear();
        if (group is not null) Properties.Add(group);
        OnPropertyChanged(nameof(HasProperties));
    }

    /// <summary>
    /// Mirrors the workspace's tool into ActiveTool. The generated setter ignores an unchanged
    /// value, so the push back to the workspace in OnActiveToolChanged does not loop.
    /// </summary>
    private void OnActiveToolChanged(object? sender, EventArgs e) => ActiveTool = Workspace.ActiveTool;

    private void OnCursorMoved(object? sender, Coordinate? position)
    {
        // The decimal count comes from the precision policy's default scope, e.g. 3 decimals give
        // "558080.814"; the current culture decides the separator, and a null position shows
        // dashes.
        var decimals = _precision.For(default(PrecisionScope)).Coordinates;
        if (position is not { } at)
        {
            CursorEasting = "—";
            CursorNorthing = "—";
            return;
        }
        CursorEasting = at.Easting.ToString($"F{decimals}", CultureInfo.CurrentCulture);
        CursorNorthing = at.Northing.ToString($"F{decimals}", CultureInfo.CurrentCulture);
        // The scale is refreshed on every cursor move as well as after explicit zooms.
        UpdateScaleText();
    }

    private void UpdateScaleText()
    {
        var fraction = Workspace.Camera.RepresentativeFraction;
        // The fraction must be finite and positive: 1234.6 rounds to "1:1,235" in an English
        // culture, and anything else shows a dash.
        ScaleText = double.IsFinite(fraction) && fraction > 0
            ? "1:" + Math.Round(fraction).ToString("N0", CultureInfo.CurrentCulture)
            : "—";
    }

    /// <summary>
    /// Tools with no case here, such as CreateControl, show "Ready".
    /// </summary>
    private static string HintFor(SurveyTool tool) => tool switch
    {
        SurveyTool.Select => "Click to select. Shift adds, Ctrl toggles, drag for a window.",
        SurveyTool.Pan => "Drag to move around the drawing.",
        SurveyTool.MeasureDistance => "Click two points to measure distance and bearing.",
        SurveyTool.MeasureArea => "Click each corner; right-click to finish.",
        SurveyTool.CreatePoint => "Click to place a survey point.",
        SurveyTool.CreateLine => "Click each vertex; right-click to finish the line.",
        SurveyTool.CreateBoundary => "Click each corner; right-click to close the boundary.",
        SurveyTool.Identify => "Click an object to read its properties.",
        _ => "Ready",
    };

    /// <summary>
    /// Source-generated logging methods; each template placeholder becomes a structured field.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Theme switched to {theme}.")]
    private static partial void LogThemeSwitched(ILogger logger, AppTheme theme);

    [LoggerMessage(Level = LogLevel.Information, Message = "Imported {count} points from {source}.")]
    private static partial void LogImported(ILogger logger, int count, string source);

    [LoggerMessage(Level = LogLevel.Information, Message = "Opened project {path}.")]
    private static partial void LogProjectOpened(ILogger logger, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "Saved project {path}.")]
    private static partial void LogProjectSaved(ILogger logger, string path);

    // ----- Recovery, hub and thumbnails --------------------------------------------

    public SurveyProject CaptureRecoverySnapshot()
    {
        // Builds the same SurveyProject as SaveProject but hands it to ProjectSnapshot.Capture;
        // the dirty state, path and name are not touched.
        var project = new SurveyProject
        {
            Metadata = _metadata,
            Control = Control,
            Drawing = Workspace.Drawing,
            View = new ViewState(Workspace.Camera.Centre.Easting, Workspace.Camera.Centre.Northing, Workspace.Camera.PixelsPerMetre),
        };
        project.Points.AddRange(_surveyPoints);
        return ProjectSnapshot.Capture(project);
    }

    /// <summary>
    /// A project counts as open when it has a path, survey points or anything drawn; a fresh
    /// project with only metadata does not.
    /// </summary>
    public bool HasOpenProject => ProjectPath is not null || _surveyPoints.Count > 0 || Workspace.Drawing.Entities.Count > 0;

    /// <summary>The card describing this project on the hub, once it has been saved.</summary>
    public HubProject? HubCard()
    {
        // Only saved projects get a card. The name falls back to the file name, paper and scale
        // are empty when missing or blank, and the date is the file's last write time when the
        // file exists.
        if (ProjectPath is not { } path) return null;
        var plan = _metadata.PlanSettings;
        return new HubProject(
            path,
            ProjectName ?? Path.GetFileNameWithoutExtension(path),
            _metadata.Client,
            _metadata.Location,
            CoordinateSystem,
            plan?.Paper is { Length: > 0 } paper ? paper : string.Empty,
            plan?.Scale is { Length: > 0 } scale ? scale : string.Empty,
            DateTimeOffset.Now,
            File.Exists(path) ? File.GetLastWriteTime(path) : DateTimeOffset.Now,
            false);
    }

    /// <summary>Writes a small PNG sketch of the boundary.</summary>
    public void WriteThumbnail(string file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        // The image is 240×160 pixels on a light background, with a frame inset 6 pixels from each
        // edge and a short tick down from the top centre.
        using var bitmap = new SKBitmap(240, 160, false);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(new SKColor(250, 250, 247));
        using var frame = new SKPaint
        {
            Color = new SKColor(51, 85, 170),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
        };
        canvas.DrawRect(6, 6, 228, 148, frame);
        canvas.DrawLine(120, 6, 120, 22, frame);
        if (_surveyPoints.Count > 0)
        {
            // The sketch is centred on (120, 88) using the bounding box of the survey points;
            // northing is subtracted because screen y grows downward.
            var e0 = _surveyPoints.Min(p => p.Position.Easting);
            var e1 = _surveyPoints.Max(p => p.Position.Easting);
            var n0 = _surveyPoints.Min(p => p.Position.Northing);
            var n1 = _surveyPoints.Max(p => p.Position.Northing);
            // The larger extent sets the scale so the sketch fits a 180×100 area: 90 m across and
            // 20 m tall gives min(2, 5) = 2 pixels per metre. A zero width or height is floored at
            // 1e-6 so the division stays finite.
            var scale = Math.Min(180 / Math.Max(1e-6, e1 - e0), 100 / Math.Max(1e-6, n1 - n0));
            var sketch = _surveyPoints.Select(p => new SKPoint(
                (float)(120 + (p.Position.Easting - (e0 + e1) / 2) * scale),
                (float)(88 - (p.Position.Northing - (n0 + n1) / 2) * scale))).ToArray();
            using var line = new SKPaint
            {
                Color = new SKColor(224, 32, 32),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.6f,
                IsAntialias = true,
            };
            using var dot = new SKPaint
            {
                Color = new SKColor(20, 20, 230),
                IsAntialias = true,
            };
            // Lines are drawn only for three or more points, and the modulo joins the last point
            // back to the first to close the ring; every point also gets a dot.
            if (sketch.Length >= 3)
            {
                for (var i = 0; i < sketch.Length; i++)
                    canvas.DrawLine(sketch[i], sketch[(i + 1) % sketch.Length], line);
            }
            foreach (var point in sketch)
                canvas.DrawCircle(point, 2.2f, dot);
        }

        // The target folder is created first, then the PNG is written at quality 90, replacing any
        // existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 90);
        using var stream = File.Create(file);
        data.SaveTo(stream);
    }

    public void ConfigureNewProject(string name, string client, string location, string surveyor, string firm,
        string crs, string paper, string scale, string templateId)
    {
        // NewProject runs first, so the fields below go into the new metadata. PlanSettings is
        // written to _metadata directly, bypassing the property setter, so this setup does not
        // mark the project dirty.
        NewProject();
        _metadata.Name = name;
        _metadata.Client = client;
        _metadata.Location = location;
        _metadata.Surveyor = surveyor;
        _metadata.CoordinateSystem = crs;
        _metadata.PlanSettings = new PlanSettings
        {
            ProjectName = name,
            Paper = paper,
            Scale = scale,
            Client = client,
            Location = location,
            Surveyor = surveyor,
            SurveyFirm = firm,
            SheetTemplateId = templateId,
        };
        ProjectName = name;
        // CoordinateSystem is set through the property so the workspace receives the CRS.
        CoordinateSystem = crs;
        StatusMessage = $"New project {name} ({crs}). Import coordinates to begin.";
    }

    public void MarkRecovered()
    {
        // Clearing the path leaves the recovered work with no file of its own, and it stays dirty
        // until saved.
        ProjectPath = null;
        _hasUnsavedChanges = true;
        StatusMessage = "Recovered work opened. Save it where you choose; the original project was not changed.";
    }

    /// <summary>Writes the current work to a recovery file, never over the project itself.</summary>
    public bool WriteRecoveryCopy(string recoveryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recoveryPath);
        // Paths are compared fully resolved and without regard to case, so two spellings of the
        // project's own file are refused and false is returned.
        if (ProjectPath is { } path
            && string.Equals(Path.GetFullPath(path), Path.GetFullPath(recoveryPath), StringComparison.OrdinalIgnoreCase))
            return false;
        var project = new SurveyProject
        {
            Metadata = _metadata,
            Control = Control,
            Drawing = Workspace.Drawing,
            View = new ViewState(Workspace.Camera.Centre.Easting, Workspace.Camera.Centre.Northing, Workspace.Camera.PixelsPerMetre),
        };
        project.Points.AddRange(_surveyPoints);
        try
        {
            // The folder is created if needed; I/O and access failures return false instead of
            // throwing.
            Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath)!);
            ProjectStore.Save(project, recoveryPath);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // ----- Project parcels ---------------------------------------------------------

    /// <summary>The active parcel followed by the others; a lone boundary counts as one parcel.</summary>
    internal IReadOnlyList<ProjectParcel> ProjectParcels
    {
        get
        {
            // With a catalogue, the active parcel is built fresh from the live survey state under
            // the catalogue's id, name and layer, followed by the stored others. Without one,
            // three or more survey points count as a single parcel with an empty Guid and no
            // layer, and fewer mean no parcels.
            if (_metadata.Parcels is { } catalog)
                return [SnapshotParcel(catalog.ActiveId, catalog.ActiveName, catalog.ActiveLayer), .. catalog.Others];
            if (_surveyPoints.Count >= 3)
                return [SnapshotParcel(Guid.Empty, ProjectName ?? "Parcel 1", null)];
            return [];
        }
    }

    /// <summary>
    /// True only when the catalogue exists and holds at least one other parcel; a null catalogue
    /// makes the comparison false.
    /// </summary>
    internal bool HasMultipleParcels => _metadata.Parcels?.Others?.Count > 0;

    internal ProjectParcelCatalog? ParcelCatalog => _metadata.Parcels;

    /// <summary>
    /// Copies the live points, plan, mapping settings, control network and estate layout into new
    /// collections, so later changes to the live lists do not reach the snapshot.
    /// </summary>
    private ProjectParcel SnapshotParcel(Guid id, string name, string? layer) =>
        new(id, name, CoordinateSystem, layer, [.. _surveyPoints], PlanSettings, ControlSurvey,
            [.. Control.Points], [.. Control.Links], [.. Control.Ties], _metadata.EstateLayout);

    /// <summary>
    /// Adds a further parcel on its own locked layer. It must be in the project's
    /// projected CRS and be a clean closed boundary.
    /// </summary>
    internal void AddProjectParcel(string name, string crs, IReadOnlyList<SurveyPoint> points, PlanSettings? sourcePlan = null)
    {
        // The project CRS must be known and projected, and the parcel's CRS is compared through
        // the registry, so equivalent names pass.
        var projectCrs = CrsRegistry.Default.Find(CoordinateSystem);
        if (projectCrs is null || projectCrs.Kind != CrsKind.Projected
            || !CrsRegistry.Default.AreSame(CoordinateSystem, crs))
            throw new InvalidOperationException("The parcel must use the project's known projected CRS. Transform it explicitly before adding it.");
        // The boundary is reordered first. The checks then need three or more valid corners, no
        // repeated easting and northing pair, positive area and no self-intersection.
        points = OrderImportedBoundary(points, crs);
        var corners = points.Select(point => point.Position).ToArray();
        if (corners.Length < 3
            || corners.Any(point => !point.IsValid)
            || corners.DistinctBy(p => (p.Easting, p.Northing)).Count() != corners.Length
            || SurveyMath.PolygonArea(corners).SquareMetres <= 0
            || SurveyDataValidator.SelfIntersects(corners))
            throw new InvalidOperationException("The added parcel needs a closed boundary with at least three distinct, valid corners and no self-intersection.");
        // This check comes after the geometry checks, so a bad parcel is reported as such even
        // before the first parcel exists.
        if (_surveyPoints.Count < 3)
            throw new InvalidOperationException("Import the project's first parcel before adding more parcels.");

        // The first added parcel creates the catalogue, giving the current survey a new id and the
        // project name, or "Parcel 1", as the active parcel with no layer of its own.
        var catalog = _metadata.Parcels
            ?? new ProjectParcelCatalog(Guid.NewGuid(), ProjectName ?? "Parcel 1", null, []);
        var id = Guid.NewGuid();
        // The layer name carries the id as 32 hex digits without dashes, so each parcel's layer is
        // unique and RemoveProjectParcel can find it again; the layer is created locked.
        var layer = "PARCEL-" + id.ToString("N");
        Workspace.Drawing.AddLayer(new CadLayer(layer) { IsLocked = true });
        Layers.Add(new LayerViewModel(Workspace.Drawing.Layer(layer), Workspace.RequestRedraw));
        // The parcel is drawn as one polygon plus a point and a label for each corner on its own
        // layer; none of this goes through the history.
        Workspace.Drawing.Add(new CadPolygon(layer, corners));
        foreach (var point in points)
        {
            Workspace.Drawing.Add(new CadPoint(layer, point.Position, point.Id));
            Workspace.Drawing.Add(new CadText(layer, point.Position, point.Id, default(LabelAlignment), 0));
        }

        // Without a source plan a minimal plan carries the project name, state and local
        // government; a source plan is copied with the project name swapped in.
        var plan = sourcePlan is null
            ? new PlanSettings
            {
                ProjectName = ProjectName ?? string.Empty,
                State = PlanSettings?.State ?? string.Empty,
                LocalGovernment = PlanSettings?.LocalGovernment ?? string.Empty,
            }
            : sourcePlan with { ProjectName = ProjectName ?? string.Empty };
        // A blank name becomes "Parcel N" with N = others + 2, the active parcel being 1, so with
        // one other already the new one is "Parcel 3". It starts with no control, mapping or
        // estate layout.
        var parcel = new ProjectParcel(id,
            string.IsNullOrWhiteSpace(name) ? $"Parcel {catalog.Others.Count + 2}" : name.Trim(),
            projectCrs.Name, layer, [.. points], plan, null, null, null, null, null);
        // The catalogue record is replaced rather than changed, with the new parcel appended to
        // Others.
        _metadata.Parcels = catalog with { Others = [.. catalog.Others, parcel] };
        _hasUnsavedChanges = true;
        Workspace.ZoomExtent();
        Workspace.RequestRedraw();
    }

    /// <summary>
    /// Makes another parcel the active one: the current survey is stored back in the
    /// catalogue and the chosen parcel's points, plan and control take its place.
    /// </summary>
    internal bool ActivateProjectParcel(Guid id)
    {
        // Returns false when there is no catalogue, when the id is already active, or when it
        // names no stored parcel.
        if (_metadata.Parcels is not { } catalog || catalog.ActiveId == id
            || catalog.Others.FirstOrDefault(parcel => parcel.Id == id) is not { } target)
            return false;
        // The live state is snapshotted and takes the target's place in Others, so the list keeps
        // its order and the previous parcel can be activated again.
        var current = SnapshotParcel(catalog.ActiveId, catalog.ActiveName, catalog.ActiveLayer);
        _metadata.Parcels = new ProjectParcelCatalog(target.Id, target.Name, target.Layer,
            [.. catalog.Others.Select(parcel => parcel.Id == id ? current : parcel)]);
        // The history and selection are cleared first, so no undo step reaches the parcel that was
        // active before.
        Workspace.History.Clear();
        Workspace.ClearSelection();
        Workspace.CancelPending();
        _surveyPoints.Clear();
        _surveyPoints.AddRange(target.Points);
        // CRS, plan, estate layout, control network and mapping all come from the target. The
        // PlanSettings and ControlSurvey setters mark the project dirty, and the latter reloads an
        // existing overlay.
        CoordinateSystem = target.Crs;
        PlanSettings = target.Plan is { } plan ? plan with { ProjectName = ProjectName ?? string.Empty } : null;
        _metadata.EstateLayout = target.Estate;
        Control.Clear();
        // Missing collections on the target are treated as empty.
        foreach (var station in target.Controls ?? Array.Empty<ControlPoint>()) Control.Add(station);
        foreach (var link in target.Links ?? Array.Empty<ControlLink>()) Control.AddLink(link);
        foreach (var tie in target.Ties ?? Array.Empty<ControlTie>()) Control.AddTie(tie);
        ControlSurvey = target.Mapping;
        _controlContext.Redraw();
        OnPropertyChanged(nameof(HasControl));
        ShowSurveySummary();
        StatusMessage = "Active parcel: " + target.Name;
        Workspace.RequestRedraw();
        return true;
    }

    internal void RenameProjectParcel(Guid id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // With no catalogue a temporary one is made with an empty Guid as the active id, the same
        // id ProjectParcels gives a lone boundary, so renaming that parcel sets ActiveName and
        // creates the catalogue. An unknown id changes no name, but the catalogue is still written
        // and the project is marked dirty.
        var catalog = _metadata.Parcels
            ?? new ProjectParcelCatalog(Guid.Empty, ProjectName ?? "Parcel 1", null, []);
        _metadata.Parcels = catalog.ActiveId == id
            ? catalog with { ActiveName = name.Trim() }
            : catalog with
            {
                Others = [.. catalog.Others.Select(parcel => parcel.Id == id ? parcel with { Name = name.Trim() } : parcel)],
            };
        _hasUnsavedChanges = true;
    }

    /// <summary>
    /// A parcel counts as visible when any of its layers is visible.
    /// </summary>
    internal bool ProjectParcelVisible(ProjectParcel parcel) => ParcelLayers(parcel).Any(layer => layer.IsVisible);

    internal void SetProjectParcelVisibility(ProjectParcel parcel, bool visible)
    {
        // Visibility is set per layer, so for a parcel without its own layer all four survey
        // layers change together.
        foreach (var layer in ParcelLayers(parcel)) layer.IsVisible = visible;
        _hasUnsavedChanges = true;
        Workspace.RequestRedraw();
    }

    /// <summary>A parcel's own layer, or the survey layers for the parcel that has none.</summary>
    private IEnumerable<CadLayer> ParcelLayers(ProjectParcel parcel)
    {
        // A parcel without a layer of its own maps onto the BOUNDARY, POINTS, LABELS and
        // DIMENSIONS layers.
        if (parcel.Layer is not { } layer)
            return Workspace.Drawing.Layers.Where(l => l.Name is "BOUNDARY" or "POINTS" or "LABELS" or "DIMENSIONS");
        return [Workspace.Drawing.Layer(layer)];
    }

    internal void RemoveProjectParcel(Guid id)
    {
        // Only a stored parcel that has a layer is removed; the active parcel and unknown ids
        // return without change.
        if (_metadata.Parcels is not { } catalog
            || catalog.Others.FirstOrDefault(p => p.Id == id)?.Layer is not { } layer)
            return;
        Workspace.ClearSelection();
        // The history is cleared before the entities go, since the removal itself is not recorded
        // as a command.
        Workspace.History.Clear();
        // ToArray copies the matches first, so the drawing is not changed while it is being
        // enumerated.
        foreach (var entity in Workspace.Drawing.Entities.Where(e => e.LayerName == layer).ToArray())
            Workspace.Drawing.Remove(entity);
        _metadata.Parcels = catalog with { Others = [.. catalog.Others.Where(p => p.Id != id)] };
        _hasUnsavedChanges = true;
        Workspace.RequestRedraw();
    }

    // ----- Status bar --------------------------------------------------------------

    public string SelectionStatus => Workspace.Selection.Count is var count && count == 0
        ? "Nothing selected"
        : $"{count} selected";

    public string SnapStatus => SnapEnabled ? "Snap on" : "Snap off";

    private void StatusChanged()
    {
        // Both status texts are computed, so their changes are raised here after selection or snap
        // changes.
        OnPropertyChanged(nameof(SelectionStatus));
        OnPropertyChanged(nameof(SnapStatus));
    }

    partial void OnCoordinateSystemChanged(string value)
    {
        // Guards against the callback running before the constructor has assigned Workspace.
        if (Workspace is null) return;
        Workspace.ProjectCrs = value;
        Workspace.RequestRedraw();
    }

    partial void OnActiveToolChanged(SurveyTool value)
    {
        // Without the ControlTools licence the tool falls back to Select; the re-entered callback
        // then applies Select and shows its hint.
        if (value == SurveyTool.CreateControl && !LicenseGate.Allows(LicensedFeature.ControlTools))
        {
            ActiveTool = SurveyTool.Select;
            StatusMessage = LicenseGate.Denial(LicensedFeature.ControlTools);
            return;
        }
        Workspace.ActiveTool = value;
        // The tool's hint replaces the status message on every switch.
        StatusMessage = HintFor(value);
    }

    partial void OnShowGridChanged(bool value)
    {
        // Each view toggle is forwarded to the workspace and redrawn.
        Workspace.ShowGrid = value;
        Workspace.RequestRedraw();
    }

    partial void OnShowCrosshairChanged(bool value)
    {
        Workspace.ShowCrosshair = value;
        Workspace.RequestRedraw();
    }

    partial void OnShowPointLabelsChanged(bool value)
    {
        Workspace.ShowPointLabels = value;
        Workspace.RequestRedraw();
    }

    partial void OnSnapEnabledChanged(bool value)
    {
        // Snap changes refresh the status texts instead of redrawing.
        Workspace.SnapEnabled = value;
        StatusChanged();
    }
}
