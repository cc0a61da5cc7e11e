/*
 * Hosts the control-survey editor: a canvas workspace with a route overlay for the traverse nails,
 * a sheet preview, and the station and leg lists, all driven by one ControlSurveyViewModel. Edits
 * flow both ways: overlay edits reach the view model through ApplyEditedRoute while
 * applyingFromEditor is set, and KeyPlan changes from the view model reload the overlay unless
 * that flag, a drag or a gesture is active. Document changes recompose the key-plan scene that the
 * overlay and the inspector read. Route edits, annotation moves and layout resets go through the
 * editor's CommandHistory; drags write each intermediate position straight to the view model and
 * record one command only on the drop. SetUpEditor runs once from the constructor, so editor and
 * overlay are set from then on.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DalveDex.Core.Commands;
using DalveDex.Core.Diagnostics;
using DalveDex.Data.Project;
using DalveDex.Desktop.Canvas;
using DalveDex.Desktop.ViewModels;
using DalveDex.Geometry;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Licensing;
using DalveDex.Rendering;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.Views;

/// <summary>
/// The control-survey workspace: the station list and leg notes on the left, the route editor
/// and the sheet preview on the right.
/// </summary>
public partial class ControlSurveyWindow : Window
{
    /// <summary>
    /// Created in SetUpEditor during construction, so members that use the null-forgiving operator
    /// rely on the constructor having finished.
    /// </summary>
    private CanvasWorkspace? editor;
    private ControlOverlay? overlay;
    /// <summary>
    /// True only while an overlay edit is being pushed into the view model, so the KeyPlan
    /// notification that edit raises does not reload the overlay mid-edit.
    /// </summary>
    private bool applyingFromEditor;

    /// <summary>
    /// Keeps the window from drawing overlay changes back into the overlay while a change from it
    /// is already being applied, so input -> canvas -> input cannot paint itself exponentially.
    /// </summary>
    private readonly ReentryGuard viewModelGuard = new("Control mapping editor sync", 8);

    // An annotation dragged on the editing canvas is, like one moved on the sheet preview, one
    // undoable change; the leader follows the label by the same offset.
    private string? draggedAnnotation;
    /// <summary>
    /// Offset of the dragged annotation before the drag began; restored on a click-sized drop and
    /// used as the undo value of the recorded move. It may carry a leader edit, which later moves
    /// keep.
    /// </summary>
    private double[]? annotationBefore;
    /// <summary>
    /// The sheet-preview annotation under the pointer at press time; each later move is computed
    /// from it with the total drag delta rather than added step by step.
    /// </summary>
    private KeyPlanAnnotation? dragStartAnnotation;
    /// <summary>
    /// Null when the document has no key plan or no sheet, or when composing failed; the overlay's
    /// Scene lambda reads this field, so it sees the current value.
    /// </summary>
    private KeyPlanScene? scene;
    private readonly ControlSurveyViewModel viewModel;
    private readonly Action? addStation;
    private readonly Action? importStations;
    private readonly string? projectName;

    public ControlSurveyWindow(
        ControlSurveyViewModel viewModel,
        Action? addStation = null,
        Action? importStations = null,
        string? projectName = null)
    {
        // The licence check runs first, before any UI is built or the view model is checked.
        LicenseGate.Demand(LicensedFeature.ControlSurvey);
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        this.addStation = addStation;
        this.importStations = importStations;
        this.projectName = projectName;
        // DataContext is set before SetUpEditor, so bindings are live when the overlay first loads
        // the view model's settings.
        DataContext = viewModel;
        SetUpEditor();
    }

    /// <summary>
    /// Uses the null-forgiving operator because SetUpEditor has always run once construction is
    /// done.
    /// </summary>
    public CommandHistory History => editor!.History;

    /// <summary>The editing workspace; exposed for tests.</summary>
    public CanvasWorkspace? Editor => editor;

    /// <summary>The editing layer; exposed for tests.</summary>
    public ControlOverlay? Overlay => overlay;

    public KeyPlanScene? Scene => scene;
    public EditorMode Mode { get; private set; }

    // --- editor --------------------------------------------------------------------

    private void SetUpEditor()
    {
        // Builds the editing canvas on an empty CAD drawing; everything shown comes from the
        // overlay, not from drawing entities.
        editor = new CanvasWorkspace(new DalveDex.CAD.CadDrawing()) { ShowGrid = true };
        overlay = new ControlOverlay(
            () => viewModel.Network,
            () => viewModel.Parcel)
        {
            IsVisible = true,
            DrawParcel = true,
            Scene = () => scene,
        };
        editor.Overlay = overlay;
        editor.PressOverride = OnEditorPress;
        EditorCanvas.Workspace = editor;

        // The flag is cleared in finally so that an exception from ApplyEditedRoute does not leave
        // later KeyPlan changes shut out of the overlay for good.
        overlay.SettingsChanged += (_, edited) =>
        {
            applyingFromEditor = true;
            try { viewModel.ApplyEditedRoute(edited); }
            finally { applyingFromEditor = false; }
        };
        overlay.Changed += (_, _) => { UpdateEditorStatus(); };
        // Deferred through the dispatcher so the inspector is rebuilt after the canvas has handled
        // the mouse-up and updated its selection.
        EditorCanvas.PreviewMouseUp += (_, _) => Dispatcher.BeginInvoke(
            () => EditorInspector.Text = InspectorText());
        overlay.AnnotationMoved += OnOverlayAnnotationMoved;
        viewModel.PropertyChanged += OnViewModelChanged;
        // Loads the current route before the first scene is composed; RecomposeScene also assigns
        // the sheet preview its document.
        overlay.Load(viewModel.ToSettings());
        RecomposeScene();

        // Only a right-click over an overlay item opens the route menu; a click on empty canvas
        // does nothing here.
        editor.OverlayContextRequested += (_, request) =>
        {
            if (request.Hit is { } hit)
                RouteMenu.Show(this, EditorCanvas, overlay, editor.History, hit, request.World,
                               viewModel.Parcel, Regenerate,
                               PlaceAutomatically, EditLeader);
        };
        // A null world position clears the hover text by passing no screen point to Hover.
        editor.CursorMoved += (_, world) =>
            EditorHoverText.Text = overlay.Hover(editor.Camera, world is null
                ? null : editor.Camera.ToScreen(world.Value));
        // Theme and fit wait for Loaded because Owner and ActualWidth/ActualHeight are only
        // meaningful once the canvas is laid out.
        EditorCanvas.Loaded += (_, _) => { FollowTheme(); FitEditor(); };

        SheetPreview.AnnotationDragStarted += OnAnnotationDragStarted;
        // Intermediate sheet drags are applied live without history; only the end event records an
        // undo step.
        SheetPreview.AnnotationDragged += (_, drag) => MoveAnnotation(drag.From, drag.To, false);
        SheetPreview.AnnotationDragEnded += (_, drag) => MoveAnnotation(drag.From, drag.To, true);

        EditorUndoShortcuts.Attach(this, Undo, Redo);
        InputBindings.Add(new KeyBinding(new DelegateCommand(
            () => SetMode(EditorMode.Select)), new KeyGesture(Key.Escape)));
        UpdateEditorStatus();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When the guard yields no scope the notification is dropped, which stops a change raised
        // while this handler is already running from feeding back into it.
        using var scope = viewModelGuard.Enter();
        if (scope is null) return;
        // The overlay is not reloaded during its own edit, drag or gesture, since a reload would
        // replace the route the user is holding.
        if (e.PropertyName == nameof(ControlSurveyViewModel.KeyPlan) && !applyingFromEditor
            && overlay is not null && !overlay.IsDragging && !overlay.IsGesturing)
            overlay.Load(viewModel.ToSettings());
        if (e.PropertyName == nameof(ControlSurveyViewModel.Document)) RecomposeScene();
    }

    /// <summary>Keeps the editing canvas on the main canvas's theme.</summary>
    private void FollowTheme()
    {
        if (overlay is null) return;
        // Looks to the owner first and then the application's main window; if neither carries a
        // MainViewModel the editor keeps its default theme.
        if ((Owner ?? Application.Current?.MainWindow)?.DataContext is not MainViewModel main) return;
        EditorCanvas.SetBinding(Controls.SurveyCanvasView.ThemeProperty, new Binding(nameof(MainViewModel.CanvasTheme)) { Source = main });
        void apply()
        {
            // A null theme falls back to Light; dark drawing is chosen by reference identity with
            // the shared Dark instance, so any other theme object counts as light.
            var theme = main.CanvasTheme ?? RenderTheme.Light;
            overlay!.DarkTheme = ReferenceEquals(theme, RenderTheme.Dark);
            overlay.Paper = theme.Background;
            editor?.RequestRedraw();
        }
        apply();
        // Each later theme change on the main view model is reapplied to the overlay and redrawn.
        main.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.CanvasTheme)) apply(); };
    }

    /// <summary>Composes the key-plan scene from the document's first sheet.</summary>
    private void RecomposeScene()
    {
        // The sheet tab shows the same document the scene is composed from.
        SheetPreview.Document = viewModel.Document;
        // Cleared first so a missing key plan, no sheets or a composing failure all leave no stale
        // scene behind.
        scene = null;
        // Only the first sheet's layout and key-plan settings are used for the editor scene.
        if (viewModel.Document is { KeyPlan: { } content, Sheets.Count: > 0 } document)
        {
            var layout = document.Sheets[0].Layout;
            try
            {
                AppDiagnostics.EnsureStack();
                // Composition can throw; any exception except OutOfMemoryException is logged and
                // the scene stays null.
                scene = KeyPlanRenderer.Compose(layout, layout.KeyPlan, content);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A scene that cannot be composed leaves the plain traverse on screen rather than
                // a blank editor.
                AppDiagnostics.Error("Composing the control map for the editor failed; the plain traverse is shown.", ex);
            }
        }
        // Null-conditional because the constructor reaches this before editor would otherwise be
        // checked by callers.
        editor?.RequestRedraw();
    }

    /// <summary>Fits the editor around everything drawn.</summary>
    public void FitEditor()
    {
        // Nothing is fitted until the overlay holds a route.
        if (editor is null || overlay?.Route is not { } route) return;

        // Sizes below one pixel are clamped to one, so a canvas not yet measured still gives the
        // camera a usable size.
        editor.Resize(new ScreenSize(
            Math.Max(1, EditorCanvas.ActualWidth), Math.Max(1, EditorCanvas.ActualHeight)));
        // Gathers the route's stations on both halves, the parcel corners and any key-plan
        // stations, so the view covers everything drawn.
        var points = new List<Coordinate>();
        points.AddRange(route.InboundPath.Select(s => s.Position));
        points.AddRange(route.OutboundPath.Select(s => s.Position));
        points.AddRange(viewModel.Parcel.Select(static p => p.Position));
        if (viewModel.KeyPlan is { } content)
            points.AddRange(content.Stations.Select(static s => s.Position));
        // At least two points are needed for a bounding box with extent; with fewer the camera is
        // left as it is.
        if (points.Count >= 2)
        {
            // A little margin so nothing is drawn against the frame.
            editor.Camera.ZoomTo(BoundingBox.FromCoordinates(points), marginFraction: 0.12);
            editor.RequestRedraw();
        }
    }

    public void SetMode(EditorMode mode)
    {
        // Only Pan switches the workspace tool; every other mode keeps the Select tool and is
        // handled by OnEditorPress.
        Mode = mode;
        if (editor is not null) editor.ActiveTool = mode == EditorMode.Pan
            ? SurveyTool.Pan : SurveyTool.Select;
        EditorModeText.Text = mode switch
        {
            EditorMode.Pan => "PAN MODE",
            EditorMode.Zoom => "ZOOM MODE — click to zoom in, Shift+click to zoom out",
            EditorMode.AddNl => "ADD NL MODE — click an NL or a leg",
            EditorMode.SplitLeg => "SPLIT LEG MODE — click a leg where the new NL goes",
            EditorMode.Delete => "DELETE MODE — click an NL",
            EditorMode.Rename => "RENAME MODE — click an NL",
            _ => "SELECT MODE",
        };
        // Checks the radio button whose Tag names the mode, so keyboard changes such as Escape are
        // reflected; it is set only when not already checked, and OnEditorModeChecked ignores the
        // current mode, so the two cannot loop.
        if (ModeSelect.Parent is Panel panel)
        {
            foreach (var radio in panel.Children.OfType<RadioButton>())
            {
                if (radio.Tag is string tag && Enum.TryParse<EditorMode>(tag, out var radioMode)
                    && radioMode == mode && radio.IsChecked != true)
                    radio.IsChecked = true;
            }
        }
        AppDiagnostics.Breadcrumb("Control mapping editor: " + EditorModeText.Text);
    }

    private void OnEditorModeChecked(object sender, RoutedEventArgs e)
    {
        // Ignores unparsable tags, a missing editor, and the check event raised by SetMode itself
        // when the mode already matches.
        if (sender is RadioButton { Tag: string tag }
            && Enum.TryParse<EditorMode>(tag, out var mode)
            && editor is not null && mode != Mode) SetMode(mode);
    }

    /// <summary>
    /// Returning false hands the press back to the workspace's own select or pan handling;
    /// returning true consumes it.
    /// </summary>
    private bool OnEditorPress(ScreenPoint at, CanvasButton button, CanvasModifiers modifiers)
    {
        if (editor is null || overlay is null || button != CanvasButton.Left
            || Mode is EditorMode.Select or EditorMode.Pan) return false;
        if (Mode == EditorMode.Zoom)
        {
            // Each click doubles the zoom about the pointer, or halves it with Shift held.
            editor.Camera.ZoomAbout(modifiers.HasFlag(CanvasModifiers.Shift) ? 0.5 : 2, at);
            return true;
        }
        // A locked route swallows editing clicks, so they neither edit nor fall through to
        // selection.
        if (overlay.IsLocked) return true;

        var hit = overlay.HitTestAny(editor.Camera, at);
        var world = editor.Camera.ToWorld(at);
        var history = editor.History;
        switch (Mode)
        {
            case EditorMode.AddNl:
                // Clicking a nail inserts a new one after it on the same half; clicking a leg
                // splits it at the clicked world point.
                if (hit is { } add && add.Kind == OverlayHitKind.Peg)
                    overlay.Edit(history, "add NL", r => r.InsertPeg(add.Half, add.Index, after: true));
                else if (hit is { } touched && touched.Kind == OverlayHitKind.Leg)
                    overlay.Edit(history, Mode == EditorMode.AddNl ? "add NL" : "split leg",
                        r => r.SplitLeg(touched.Half, touched.Index, world));
                break;
            case EditorMode.SplitLeg:
                // Split mode reacts only to legs; clicks on nails or empty space do nothing but
                // are still consumed.
                if (hit is { } split && split.Kind == OverlayHitKind.Leg)
                    overlay.Edit(history, Mode == EditorMode.AddNl ? "add NL" : "split leg",
                        r => r.SplitLeg(split.Half, split.Index, world));
                break;
            case EditorMode.Delete:
                if (hit is { } remove && remove.Kind == OverlayHitKind.Peg && overlay.Route is { } current)
                {
                    // The name is read before the edit, since after DeletePeg the index no longer
                    // points at the same nail.
                    var name = current.Pegs(remove.Half)[remove.Index].Name;
                    overlay.Edit(history, "delete " + name,
                        r => r.DeletePeg(remove.Half, remove.Index));
                    // Clears the selection, which could otherwise refer to the removed nail.
                    overlay.Select(null);
                }
                break;
            case EditorMode.Rename:
                if (hit is { } rename && rename.Kind == OverlayHitKind.Peg && overlay.Route is { } route)
                {
                    // Passes the current name so the dialog opens with it filled in and the undo
                    // description can name the old value.
                    RenamePeg(rename.Half, rename.Index, route.Pegs(rename.Half)[rename.Index].Name);
                }
                break;
        }
        return true;
    }

    private void RenamePeg(RouteLeg half, int index, string name)
    {
        // A small named dialog instead of a box with no title.
        var ask = new TextInputWindow("Rename NL", "New name:", name) { Owner = this };
        // Cancelling or entering an empty name leaves the route untouched.
        if (ask.ShowDialog() != true || ask.Value.Length == 0) return;
        try
        {
            overlay!.Edit(editor!.History, "rename " + name + " to " + ask.Value,
                r => r.RenamePeg(half, index, ask.Value));
        }
        catch (ArgumentException problem)
        {
            // The message carries the parameter name; only the sentence is shown.
            MessageBox.Show(this, problem.Message.Split(" (Parameter")[0], "Rename NL",
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Describes the selected annotation or NL; a prompt when nothing is selected.</summary>
    public string InspectorText()
    {
        var text = new StringBuilder();
        // An annotation selection takes precedence over a nail selection; the annotation must also
        // be in the current scene, otherwise the nail branch or the prompt is used.
        if (overlay?.SelectedAnnotation is { } key
            && scene?.Annotations.FirstOrDefault(a => a.Key == key) is { } found)
        {
            var label = found.Texts[0];
            text.AppendLine("Annotation  " + key);
            text.AppendLine("Text      " + string.Join(" / ", found.Texts.Select(static t => t.Text)));
            text.AppendLine($"Height    {label.Height:0.00} mm");
            // Rotation is held in radians; 1.5708 shows as 90.0°.
            text.AppendLine($"Rotation  {label.Rotation * 180 / Math.PI:0.0}°");
            text.AppendLine($"Position  {found.Centre.X:0.0}, {found.Centre.Y:0.0} mm on the sheet");
            text.AppendLine("Leader    " + (found.Leader.Count == 0 ? "none" : $"{found.Leader.Count} piece(s)"));
            // A stored offset means the annotation was moved by hand; none means the resolver
            // places it.
            text.AppendLine("Placement " + (viewModel.AnnotationOffset(key) is null ? "automatic" : "manual (moved by hand)"));
            // Layer names are shown with underscores turned to hyphens and upper-cased after the
            // fixed prefix, so "nl_label" shows as the prefix plus "NL-LABEL".
            text.AppendLine("Layer     BRIDADEX-" + label.Layer.Replace('_', '-').ToUpperInvariant());
            return text.ToString();
        }
        // The index check guards a selection left over from an edit that shortened that half of
        // the route.
        if (overlay?.Selected is { } selected
            && overlay.Route is { } route
            && selected.Index < route.Pegs(selected.Leg).Count)
        {
            var name = route.Pegs(selected.Leg)[selected.Index].Name;
            var stations = route.InboundPath.Concat(route.OutboundPath).ToList();
            var index = stations.FindIndex(s => s.Name == name);
            // If the name is not found, index is -1 and the first station is shown; the bearing
            // line below is then skipped because it requires index >= 0.
            var station = stations[Math.Max(0, index)];
            text.AppendLine("NL        " + name);
            text.AppendLine($"Easting   {station.Position.Easting:F3} m");
            text.AppendLine($"Northing  {station.Position.Northing:F3} m");
            // The bearing line is left out for the last station, and for the last inbound station,
            // whose successor in the joined list begins the outbound path rather than a leg from
            // it.
            if (index >= 0 && index + 1 < stations.Count
                && index + 1 != route.InboundPath.Count
                && stations[index + 1] is { } next)
            {
                var e = next.Position.Easting - station.Position.Easting;
                var n = next.Position.Northing - station.Position.Northing;
                // Azimuth is clockwise from north; atan2 gives -180 to 180, so adding 360 and
                // taking the remainder maps it to 0–360. For e = 100, n = -100 it gives 135°.
                var azimuth = (Math.Atan2(e, n) * 180 / Math.PI + 360) % 360;
                var degrees = (int)Math.Floor(azimuth);
                var minutes = (int)Math.Round((azimuth - degrees) * 60);
                // Rounding can give 60 minutes: 44.9999° is 44° with 59.99 rounding to 60, shown
                // as 45° 00'; 359.995° wraps to 0° 00'.
                if (minutes == 60) { degrees = (degrees + 1) % 360; minutes = 0; }
                text.AppendLine(
                    $"To {next.Name,-6} {degrees}° {minutes:00}'  {Math.Sqrt(e * e + n * n):F2} m");
            }
            text.AppendLine("Leg       " + (selected.Leg == RouteLeg.Inbound
                ? "inbound (entry)" : "outbound (exit)"));
            text.AppendLine("Snap      " + (SnapToggle.IsChecked == true ? "on" : "off"));
            text.AppendLine("Layer     BRIDADEX-NL");
            return text.ToString();
        }
        return "Select an NL, a leg or an annotation.";
    }

    /// <summary>
    /// Rebuilds both the inspector and the route status text; it runs on every overlay change and
    /// after each undo or redo.
    /// </summary>
    private void UpdateEditorStatus()
    {
        EditorInspector.Text = InspectorText();
        var route = overlay?.Route;
        // Without a route only the prompt is shown and validation is skipped.
        if (route is null) { EditorStatus.Text = "Generate a traverse to edit it here."; return; }

        // The leg length limit in metres, the same figure as the "EXCEEDS 400 m" text below.
        var report = route.Validate(TraverseRouteGenerator.MaximumLegMetres);
        var state = new StringBuilder();
        state.AppendLine("CONTROL TRAVERSE");
        state.AppendLine($"Entry: {route.EntryPoint?.Name ?? "-"}   Exit: {route.ExitPoint?.Name ?? "-"}");
        state.AppendLine($"NL points: {route.Inbound.Count + route.Outbound.Count}");
        state.AppendLine("Ordered route:");
        state.AppendLine("   " + string.Join(" -> ", route.InboundPath.Concat(route.OutboundPath).Select(p => p.Name)));
        // The null-forgiving operator holds because a route was found on the overlay above.
        state.AppendLine("Route status: " + overlay!.EditState);
        state.AppendLine(report.IsValid ? "Status: VALID" : "Status: MANUAL EDIT REQUIRED");
        state.AppendLine();
        foreach (var leg in report.Legs)
        {
            state.AppendLine($"{leg.From.Name} -> {leg.To.Name}");
            state.AppendLine($"   {BearingText.Format(leg.Bearing)}  {leg.Distance.Metres:F2} m  {(leg.UnderLimit ? "OK" : "EXCEEDS 400 m")}");
        }
        // The cal line is the direct entry-to-exit inverse, reported apart from the validated
        // legs.
        if (route.Cal is { } cal)
        {
            var (bearing, distance) = SurveyMath.Inverse(cal.Entry.Position, cal.Exit.Position);
            state.AppendLine($"{cal.Entry.Name} -> {cal.Exit.Name}  (CAL)");
            state.AppendLine($"   {BearingText.Format(bearing)}  {distance.Metres:F2} m (cal)");
        }
        state.AppendLine();
        foreach (var line in report.Lines)
            state.AppendLine(line.Replace("✓", "OK ").Replace("✗", "X "));
        // Annotations the scene flags as in conflict are listed so they can be dragged by hand.
        if (scene?.Annotations.Where(a => a.Conflict).ToList() is { Count: > 0 } problems)
        {
            state.AppendLine();
            state.AppendLine("ANNOTATION");
            foreach (var a in problems)
                state.AppendLine($"X {ControlOverlay.Describe(a.Key)} has no clear place; "
                                 + "drag it (dashed outline).");
        }
        EditorStatus.Text = state.ToString();
    }

    private void Regenerate()
    {
        // Only a hand-edited route has received work; an untouched one is safe to replace.
        if (viewModel.RouteState == RouteState.ManuallyEdited)
        {
            if (MessageBox.Show(this, "The route has been edited by hand. Replace it with a newly "
                + "generated route? (Undo can bring it back.)", "Regenerate route",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
        }
        // Settings are taken before regeneration so the undo step can restore the old route.
        var before = viewModel.ToSettings();
        viewModel.RegenerateRoute();
        // The overlay takes the old route back so the replacement is one undoable step.
        overlay!.Load(before);
        overlay.Replace(editor!.History, "regenerate route", viewModel.ToSettings());
    }

    /// <summary>
    /// Status is refreshed after undo and redo as well as on the overlay's own change events.
    /// </summary>
    private void Undo() { editor?.History.Undo(); UpdateEditorStatus(); }
    private void Redo() { editor?.History.Redo(); UpdateEditorStatus(); }

    private void OnEditorFitClicked(object sender, RoutedEventArgs e) => FitEditor();
    private void OnEditorUndoClicked(object sender, RoutedEventArgs e) => Undo();
    private void OnEditorRedoClicked(object sender, RoutedEventArgs e) => Redo();

    private void OnLockPegsClicked(object sender, RoutedEventArgs e)
    { if (overlay is not null) overlay.IsLocked = LockPegs.IsChecked == true; }

    private void OnSnapClicked(object sender, RoutedEventArgs e)
    { if (overlay is not null) overlay.SnapEnabled = SnapToggle.IsChecked == true; }

    private void OnResetAnnotationsClicked(object sender, RoutedEventArgs e) => ResetLayout();

    private void OnRenumberRouteClicked(object sender, RoutedEventArgs e)
    {
        if (overlay?.Route is null) return;
        // Renumbering goes through Edit, so it is one undoable step and a no-route state does
        // nothing.
        overlay.Edit(editor!.History, "renumber traverse nails", static route => route.Renumber());
    }

    private void OnReverseRouteClicked(object sender, RoutedEventArgs e)
    {
        if (overlay?.Route is null) return;
        if (MessageBox.Show(this,
                "Run the traverse from the opposite control and renumber generated NL identifiers in "
                + "that travel order? Nail coordinates will not change. Manual identifiers are preserved.",
                "Reverse traverse", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK) return;
        // The confirmation states the reverse keeps coordinates and manual identifiers; the edit
        // itself is one undoable step.
        overlay.Edit(editor!.History, "reverse traverse", static route => route.Reverse());
    }

    private void OnAutoLayoutClicked(object sender, RoutedEventArgs e) => AutoLayout();

    /// <summary>Returns every moved annotation to where the layout resolver puts it.</summary>
    public void ResetLayout()
    {
        // Nothing is recorded when there are no manual offsets, so an empty reset leaves no undo
        // entry.
        var before = viewModel.AnnotationOffsets;
        if (before.Count > 0)
            editor!.History.Execute(new OffsetsCommand(viewModel, "reset annotation layout",
                                                       before, new Dictionary<string, double[]>()));
    }

    /// <summary>
    /// Takes conflicting annotations back out of manual placement so the resolver places them
    /// again, as one undoable change. Returns how many manual placements were removed.
    /// </summary>
    public int AutoLayout()
    {
        var before = viewModel.AnnotationOffsets;
        // Without a scene the conflict set is empty, every offset is kept, and the method returns
        // 0 without recording anything.
        var conflicted = scene?.Annotations.Where(static a => a.Conflict).Select(static a => a.Key)
                              .ToHashSet() ?? [];
        // A leader edit is kept; only a plain nudge on a conflicting annotation is cleared.
        var after = before.Where(kv => !conflicted.Contains(kv.Key)
                                       || ControlLeaderEdit.Read(kv.Value) is not null)
                          .ToDictionary(static kv => kv.Key, static kv => kv.Value);
        if (after.Count == before.Count) return 0;   // nothing was hand-placed to take back
        editor!.History.Execute(new OffsetsCommand(viewModel, "auto layout", before, after));
        return before.Count - after.Count;
    }

    /// <summary>Takes one annotation back out of its manual placement.</summary>
    private void PlaceAutomatically(string key)
    {
        var before = viewModel.AnnotationOffset(key);
        // A null offset already means automatic placement, so no command is recorded.
        if (before is null) return;   // already automatic; a no-op must not reach the history
        // Setting the offset to null hands placement back to the resolver; undo restores the
        // previous offset.
        editor!.History.Execute(new AnnotationMoveCommand(viewModel, key, before, null));
    }

    /// <summary>Edits the leader of one annotation as one undoable change.</summary>
    private void EditLeader(string key)
    {
        // The annotation must be in the current scene; its placement supplies the base offset when
        // there is no manual one.
        if (scene?.Annotations.FirstOrDefault(a => a.Key == key) is not { } annotation) return;
        var before = viewModel.AnnotationOffset(key);
        var dialog = new ControlLeaderWindow(
            ControlLeaderEdit.Read(before) ?? new ControlLeaderEdit(ControlLeaderAlignment.Horizontal,
                0, 0.5, 0, 0)) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Edit is { } edited)
        {
            // The edited leader is wrapped around the existing offset, or around a zero move from
            // the present placement, so the label stays where it is.
            var after = edited.WithOffset(before ?? annotation.OffsetMovedBy(0, 0));
            editor!.History.Execute(new AnnotationMoveCommand(viewModel, key, before, after));
        }
    }

    // --- fine placement ------------------------------------------------------------

    /// <summary>One dragged annotation on the editing canvas: one undoable change per drop.</summary>
    private void OnOverlayAnnotationMoved(object? sender, AnnotationMove move)
    {
        // The first event for a key captures its pre-drag offset; later events for the same key
        // reuse it, which keeps the undo value at the start of the drag.
        if (draggedAnnotation != move.Key)
        {
            draggedAnnotation = move.Key;
            annotationBefore = viewModel.AnnotationOffset(move.Key);
        }
        var after = move.Original.OffsetMovedBy(move.DeltaX, move.DeltaY);
        // If the pre-drag offset held a leader edit, it is re-applied to the new offset so the
        // leader moves with the label.
        var leader = ControlLeaderEdit.Read(annotationBefore)?.WithOffset(after) ?? after;
        if (!move.Final)
        {
            viewModel.SetAnnotationOffset(move.Key, leader);
            return;
        }
        draggedAnnotation = null;
        // A total movement under 0.05 (for example dx 0.02 and dy 0.02, sum 0.04) counts as a
        // click: the original offset is restored and nothing is recorded.
        if (Math.Abs(move.DeltaX) + Math.Abs(move.DeltaY) < 0.05)
        {
            viewModel.SetAnnotationOffset(move.Key, annotationBefore);
            return;
        }
        // One command covers the whole drag, from the offset before the first event to the final
        // position.
        editor!.History.Execute(new AnnotationMoveCommand(viewModel, move.Key, annotationBefore, leader));
    }

    /// <summary>An undoable move of one annotation, either by dragging or by zeroing the nudge.</summary>
    private sealed class AnnotationMoveCommand(
        ControlSurveyViewModel vm, string key, double[]? before, double[]? after)
        : IUndoableCommand
    {
        public string Description => "move " + ControlOverlay.Describe(key);
        public void Execute() => vm.SetAnnotationOffset(key, after);
        public void Undo() => vm.SetAnnotationOffset(key, before);
    }

    /// <summary>One sheet-preview annotation drag: one undoable change per drop.</summary>
    private void OnAnnotationDragStarted(object? sender, PagePoint at)
    {
        // Annotations on the sheet move only while "Move annotations" is pressed; otherwise the
        // drag that follows is ignored.
        if (MoveAnnotations.IsChecked != true)
        {
            // Clearing both fields makes the following MoveAnnotation calls return at once, so the
            // drag is ignored.
            draggedAnnotation = null;
            dragStartAnnotation = null;
            return;
        }
        // What is being dragged is captured at press time, so the move does not rely on ViewModel
        // reads during the drag.
        var hit = viewModel.Placements.At(at);
        draggedAnnotation = hit?.Key;
        // The offset before the drag is read once here and serves as the undo value and the
        // click-restore value.
        annotationBefore = hit is null ? null : viewModel.AnnotationOffset(hit.Key);
        dragStartAnnotation = hit;
    }

    /// <summary>Moves the annotation that was under the pointer when the button went down.</summary>
    private void MoveAnnotation(PagePoint from, PagePoint to, bool record)
    {
        // Does nothing when no annotation was captured at press time, including drags that began
        // on empty paper.
        if (draggedAnnotation is not { } key || dragStartAnnotation is not { } annotation) return;
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        // Non-finite deltas are dropped so the annotation offset never becomes NaN or infinite.
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) return;

        // The offset is computed from the press-time annotation with the total drag delta, so
        // repeated intermediate calls do not add up.
        var after = annotation.OffsetMovedBy(dx, dy);
        after = ControlLeaderEdit.Read(annotationBefore)?.WithOffset(after) ?? after;
        if (!record)
        {
            viewModel.SetAnnotationOffset(key, after);
            return;
        }
        // Both fields are cleared on the drop so a later drag has to start from a new press.
        draggedAnnotation = null;
        dragStartAnnotation = null;
        if (Math.Abs(dx) + Math.Abs(dy) < 0.05)
        {
            // A click, not a drag; the stray nudge is taken back so nothing is recorded.
            viewModel.SetAnnotationOffset(key, annotationBefore);
            return;
        }
        editor!.History.Execute(new AnnotationMoveCommand(viewModel, key, annotationBefore, after));
    }

    /// <summary>Replaces all annotation nudges as one undoable record.</summary>
    private sealed class OffsetsCommand(
        ControlSurveyViewModel vm,
        string description,
        IReadOnlyDictionary<string, double[]> before,
        IReadOnlyDictionary<string, double[]> after) : IUndoableCommand
    {
        public string Description => description;
        public void Execute() => vm.RestoreAnnotationOffsets(after);
        /// <summary>
        /// Undo restores the copy taken at construction, while Execute uses the after dictionary as
        /// passed in.
        /// </summary>
        public void Undo() => vm.RestoreAnnotationOffsets(kept);

        // The caller's dictionary may be the live one; the command keeps its own copy of what
        // undo restores.
        private readonly Dictionary<string, double[]> kept = before.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    // --- the field notes -----------------------------------------------------------

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The order list holds station identifiers as strings; any other item counts as no selection.
    /// </summary>
    private string? SelectedStation => OrderList.SelectedItem as string;

    private void OnUpClicked(object sender, RoutedEventArgs e) => Keep(SelectedStation, viewModel.MoveUp);
    private void OnDownClicked(object sender, RoutedEventArgs e) => Keep(SelectedStation, viewModel.MoveDown);
    private void OnRemoveClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedStation is { } id) viewModel.RemoveFromTraverse(id);
    }

    /// <summary>Moves a row keeping it selected, so several moves in a row are possible.</summary>
    private void Keep(string? id, Action<string> action)
    {
        if (id is null) return;
        action(id);
        // Selects the same identifier again after the move reorders the list.
        OrderList.SelectedItem = id;
    }

    private void OnGenerateClicked(object sender, RoutedEventArgs e)
    {
        // Generation comes first because it decides whether observation roles are still needed.
        viewModel.GenerateTraverse();
        AskObservationRoles();
    }

    /// <summary>Asks for the initial-bearing leg and the point of origin when the traverse needs them.</summary>
    private void AskObservationRoles()
    {
        // The dialog is shown only when the view model asks for roles and the window is visible.
        if (!viewModel.NeedsObservationRoles || !IsVisible) return;
        var dialog = new ObservationRolesDialog(viewModel.ObservationLegChoices) { Owner = this };
        if (dialog.ShowDialog() == true)
            viewModel.SetObservationRoles(dialog.InitialBearing, dialog.PointOfOrigin);
    }

    /// <summary>Applies the initial-bearing and point-of-origin pickers.</summary>
    private void OnObservationRoleChosen(object sender, EventArgs e)
    {
        var bearing = InitialBearingPicker.SelectedItem as string;
        var origin = PointOfOriginPicker.SelectedItem as string;
        // Returns early when both pickers already match the view model, so a picker update coming
        // from the view model does not set the roles again.
        if (bearing == viewModel.InitialBearingLeg && origin == viewModel.PointOfOriginLeg) return;
        // When both pickers name the same station, the other one is cleared: choosing "CP2" for
        // the bearing while the origin is "CP2" leaves the origin empty.
        if (bearing is not null && bearing == origin)
        {
            // One station cannot be both; the one just picked keeps its place.
            if (sender == InitialBearingPicker) origin = null;
            else bearing = null;
        }
        viewModel.SetObservationRoles(bearing, origin);
    }
    private void OnRegenerateClicked(object sender, RoutedEventArgs e) => Regenerate();

    /// <summary>Swaps the generated route back in for the hand-edited one, as one undoable step like Regenerate.</summary>
    private void OnResetRouteClicked(object sender, RoutedEventArgs e)
    {
        // Without a generated route to go back to, the button does nothing.
        if (!viewModel.CanResetRoute) return;
        var before = viewModel.ToSettings();
        viewModel.ResetToGeneratedRoute();
        // As in Regenerate, the old route is loaded back into the overlay so Replace records the
        // reset as one undoable step.
        overlay!.Load(before);
        overlay.Replace(editor!.History, "reset route", viewModel.ToSettings());
    }

    private void OnAddToTraverseClicked(object sender, RoutedEventArgs e)
    {
        if (StationList.SelectedItem is ControlStationRow row) viewModel.AddToTraverse(row.Id);
    }
    private void OnClearRouteClicked(object sender, RoutedEventArgs e) => viewModel.ClearRoute();
    private void OnUseNearestClicked(object sender, RoutedEventArgs e) => viewModel.UseNearest();

    private void OnLegEdited(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is TraverseLegRow row)
            Dispatcher.BeginInvoke(() => viewModel.UpdateLegNote(row));
    }

    private void OnAddStationClicked(object sender, RoutedEventArgs e)
    {
        // A station added elsewhere comes into this list when the stations are read again.
        addStation?.Invoke();
        // The station list is read again after the callback, whether or not one was supplied.
        viewModel.RefreshStations();
    }

    private void OnImportStationsClicked(object sender, RoutedEventArgs e)
    {
        importStations?.Invoke();
        viewModel.RefreshStations();
    }

    private void OnFontsClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new TypographyWindow(viewModel.Fonts, resetSymbologyToDefaults: null) { Owner = this };
        if (dialog.ShowDialog() == true) viewModel.SetFonts(dialog.Result);
    }

    private void OnExportClicked(object sender, RoutedEventArgs e)
    {
        var document = viewModel.Document;
        if (document is null) return;
        // A template the traverse does not fit is reported before the export dialog opens.
        if (viewModel.TemplateFitProblem.Length > 0)
        {
            MessageBox.Show(this, viewModel.TemplateFitProblem, "Template", MessageBoxButton.OK,
                            MessageBoxImage.Warning);
            return;
        }
        var metadata = new DalveDex.Export.ExportMetadata
        {
            Title = "Control survey",
            CoordinateSystem = viewModel.CoordinateSystem,
            Scale = document.Layout.Scale.Scale.ToString(),
            Template = document.Layout.Template.Name,
            ApplicationVersion = "BRIDADEX " + typeof(ControlSurveyWindow).Assembly.GetName().Version?.ToString(3),
        };
        // The suggested output goes to the Documents folder.
        var defaultName = ProjectStore.GetDefaultExportFileName(projectName, ".pdf", "control-survey");
        var suggestedOutput = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), defaultName);
        new ExportWindow(new ExportViewModel(document, metadata, suggestedOutput)) { Owner = this }
            .ShowDialog();
    }
}
