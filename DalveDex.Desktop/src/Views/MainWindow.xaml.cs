/*
 * Runs the survey workspace shell. The window starts on the Project Hub and only creates the
 * canvas and the autosave timer once a project is shown. Menu items, shortcuts and Hub tiles are
 * routed to dialogs and child windows. Project state lives in MainViewModel, while each open plan
 * window keeps its own view model; FlushPlanWindows copies their settings back before any save,
 * replace, discard check or cloud conflict is decided. Licence checks gate most commands, and
 * ApplyEntitlements dims tagged controls and closes windows whenever the licence changes. Recovery
 * snapshots, cloud sync after saves, and control-database imports with CRS checks run on top of
 * that shared state.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using DalveDex.Core;
using DalveDex.Core.Precision;
using DalveDex.CAD;
using DalveDex.CAD.Estate;
using DalveDex.CRS;
using DalveDex.Data.ControlDatabase;
using DalveDex.Data.Crs;
using DalveDex.Desktop.Cloud;
using DalveDex.Desktop.Canvas;
using DalveDex.Desktop.Controls;
using DalveDex.Desktop.Licensing;
using DalveDex.Desktop.Recognition;
using DalveDex.Desktop.Reports;
using DalveDex.Desktop.ViewModels;
using DalveDex.Export.Cad;
using DalveDex.Export.Reports;
using DalveDex.Geometry;
using DalveDex.Export.Templates;
using DalveDex.Cloud;
using DalveDex.Recognition;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using DalveDex.Layout;
using DalveDex.Licensing;
using DalveDex.Data.Import;
using DalveDex.Data.Project;
using DalveDex.Data.Validation;
using DalveDex.Infrastructure;
using DalveDex.Infrastructure.Updates;

namespace DalveDex.Desktop.Views;

/// <summary>The survey workspace: its menu, command line and status bar.</summary>
public sealed partial class MainWindow : Window, IControlDatabaseHost
{
    // The last width that a panel actually had, so collapsing a panel and opening it again
    // keeps the size the user dragged it to.
    private GridLength leftWidth = new(248), rightWidth = new(288);
    /// <summary>
    /// The single source of project state for this window; it is also the DataContext, so XAML
    /// bindings and every handler here read the same instance.
    /// </summary>
    private readonly MainViewModel viewModel;
    private readonly RecentProjects recentProjects;
    private readonly PrecisionPolicy precision;
    /// <summary>
    /// Each plan window and its view model are set and cleared as a pair. FlushPlanWindows only
    /// reads a model while its window field is non-null.
    /// </summary>
    private NormalSurveyPlanWindow? normalPlanWindow;
    private ControlSurveyWindow? controlMappingWindow;
    private SurveyPlanViewModel? normalPlanModel;
    private ControlSurveyViewModel? controlMappingModel;
    private readonly AppPaths paths;
    /// <summary>
    /// Single-instance modeless windows: a second request activates the loaded one instead of
    /// opening another.
    /// </summary>
    private PlanImportWindow? planImportWindow;
    private CoordinateConversionWindow? conversionWindow;
    private NnoConversionWindow? nnoWindow;
    private ControlDatabaseWindow? controlDatabaseWindow;
    /// <summary>
    /// True while the window is maximised with toolbar, status bar and side panels hidden;
    /// stateBeforeFullScreen holds the state to return to.
    /// </summary>
    private bool fullScreen;
    private WindowState stateBeforeFullScreen = WindowState.Normal;
    /// <summary>
    /// Set while a conflict prompt is being handled, so a second cloud result arriving meanwhile is
    /// ignored; it is cleared in the finally block.
    /// </summary>
    private bool resolvingCloud;

    /// <summary>
    /// The licence handlers are wired before viewModel is assigned. This still works because
    /// ShowLicenseStatus posts through the dispatcher, and ApplyEntitlements only runs on Loaded,
    /// after the constructor has finished.
    /// </summary>
    public MainWindow(MainViewModel viewModel, RecentProjects recentProjects, PrecisionPolicy precision, AppPaths? paths = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(recentProjects);
        ArgumentNullException.ThrowIfNull(precision);
        this.precision = precision;
        // When no paths are passed, the default application data locations are used for settings,
        // recovery and the Hub catalogue.
        this.paths = paths ?? AppPaths.CreateDefault();
        InitializeComponent();
        WindowPlacement.Attach(this);
        ShowLicenseStatus(AppLicense.Service.Current);
        // Keeps the status-bar licence text current when activation or expiry changes after
        // startup.
        AppLicense.Service.Changed += (_, state) => ShowLicenseStatus(state);
        StartLicenceEnforcement();
        this.viewModel = viewModel;
        this.recentProjects = recentProjects;
        // Bindings in the XAML resolve against the view model from here on.
        DataContext = viewModel;
        BindShortcuts();
        RefreshRecentProjects();
        Loaded += OnLoaded;
        // Recomputes the side panels' maximum widths whenever the window is resized.
        SizeChanged += (_, _) => ApplyPanelWidthLimits();
        // Canvas is null until a project was first shown, so a session that never left the Hub has
        // nothing to dispose.
        Closed += (_, _) => Canvas?.Dispose();
    }

    /// <summary>Synchronise this project with BRIDADEX Cloud.</summary>
    private void StartCloud()
    {
        // Other windows ask the shell what is being worked on.
        AppCloud.OpenProject = () => viewModel.ProjectPath is { } path && File.Exists(path) ? path : null;
        // Conflict results are posted to the dispatcher before any UI is touched. The Task that
        // ResolveCloud returns is not awaited by this callback.
        AppCloud.NeedsSurveyor = result => Dispatcher.BeginInvoke(() => ResolveCloud(result));
        // Status changes are also posted to the dispatcher, so the status bar and Hub are updated
        // from the UI thread.
        AppCloud.Changed += (_, _) => Dispatcher.BeginInvoke(ShowCloudStatus);
        ShowCloudStatus();
        // Started only after both callbacks and the Changed handler are in place, so the first
        // status it reports reaches the UI.
        AppCloud.Start();
    }

    private void ShowCloudStatus()
    {
        // The status-bar text mirrors the cloud state; the tooltip carries the cloud's last
        // message, or a default hint when there is none.
        CloudStatusText.Text = AppCloud.StatusText;
        CloudStatusText.ToolTip = string.IsNullOrWhiteSpace(AppCloud.Message)
            ? "BRIDADEX Cloud - click to open" : AppCloud.Message;
        // The Hub shows the same state plus the signed-in account's email and name, which are null
        // when no account is signed in.
        Hub.ShowCloud(AppCloud.StatusText, AppCloud.Account?.Email, AppCloud.Account?.Name);
    }

    private void OnCloudClicked(object sender, RoutedEventArgs e) => ShowCloudWindow();

    /// <summary>The cloud link in the status bar opens the same window as the Cloud menu item.</summary>
    private void OnCloudStatusClicked(object sender, MouseButtonEventArgs e) => ShowCloudWindow();

    private void ShowCloudWindow()
    {
        // The cloud window is gated on its own licence feature; when it is refused, nothing opens
        // and the status is not refreshed.
        if (!AppLicense.Require(LicensedFeature.Cloud, this)) return;
        // The window asks the shell to save before it restores, shares or sends a project.
        new CloudWindow(() =>
                {
                    // The save callback first pulls in plan-window edits.
                    FlushPlanWindows();
                    // Returns true without saving when the project already has a path and no
                    // unsaved changes. Otherwise it runs a normal save, which shows a file dialog
                    // for a project that has never been saved and returns false if that dialog is
                    // cancelled.
                    return (viewModel.ProjectPath is not null && !viewModel.IsDirty) || SaveProject(false);
                },
                path => { if (ConfirmDiscardingChanges()) OpenProject(path); }) { Owner = this }
            .ShowDialog();
        // Refreshed after the modal window closes, because the surveyor may have signed in, out or
        // synced from it.
        ShowCloudStatus();
    }

    /// <summary>After a save, push the file to the cloud without blocking the surveyor.</summary>
    private void SyncAfterSave()
    {
        // Nothing is pushed when no account is signed in, or when the saved file has no cloud
        // link.
        if (AppCloud.Account is null) return;
        var path = viewModel.ProjectPath;
        if (path is null || AppCloud.State.LinkFor(path) is null) return;
        // The returned task is not awaited, so the save completes for the surveyor while the
        // upload runs.
        AppCloud.SyncOpenAsync(true);
    }

    /// <summary>Show the plain-language conflict window and act on the surveyor's choice, keeping copies.</summary>
    private async Task ResolveCloud(SyncResult result)
    {
        // Re-entry guard: a second conflict result that arrives while a prompt is open is dropped.
        if (resolvingCloud) return;
        var file = viewModel.ProjectPath;
        // Only results for the project that is open here are handled. Both paths are made absolute
        // and compared case-insensitively, so a result linked to another file is ignored.
        if (file is null || result.Link is null
                         || !string.Equals(Path.GetFullPath(result.Link.LocalPath), Path.GetFullPath(file),
                             StringComparison.OrdinalIgnoreCase))
            return;
        // Raised before any await, so the guard holds across every dialog and network call below.
        resolvingCloud = true;
        // The plan windows' edits are copied in first, so the unsaved-work checks below see them.
        FlushPlanWindows();
        // Every exit path below, including the early returns, reaches the finally block that
        // clears resolvingCloud.
        try
        {
            // CloudNewer means only the cloud changed since the last sync, so the choice is a
            // plain yes or no rather than the three-way conflict window.
            if (result.Outcome == SyncOutcome.CloudNewer)
            {
                // No open copy to protect, so this does not need the three-way window.
                if (viewModel.IsDirty)
                {
                    // With unsaved local edits the cloud copy is not applied; the message asks for
                    // a save, and the later sync then meets a real conflict to resolve.
                    AppCloud.Set(CloudStatus.Connected, result.Message +
                        " Save your work; BRIDADEX will then ask how to combine them.");
                    return;
                }
                // Anything other than Yes leaves the local file and the cloud untouched.
                if (MessageBox.Show(this, result.Message + "\n\nUpdate this computer's copy now? "
                        + "The current file is kept as a backup.", "BRIDADEX Cloud",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Replaces the local file with the cloud version, keeping the current file as a
                // backup as the prompt says.
                var updated = await AppCloud.Sync.UseCloudAsync(file, CancellationToken.None);
                // Reloads from disk so the workspace shows the file that was just downloaded
                // instead of the old in-memory project.
                OpenProject(file);
                AppCloud.Set(CloudStatus.Synced, updated.Message);
                return;
            }
            // A conflict met while uploading carries no cloud head, so the head is read from the cloud.
            var head = result.CloudHead ?? (await AppCloud.Client.ProjectAsync(result.Link.ProjectId, CancellationToken.None)).Head;
            // The head is non-null here: it came either from the result or from the project
            // fetched just above.
            var window = new CloudConflictWindow(file, head!) { Owner = this };
            window.ShowDialog();
            // Each branch saves unsaved edits first; if that save is refused or cancelled, the
            // branch returns before anything is sent or downloaded.
            switch (window.Result)
            {
                case ConflictChoice.KeepLocal:
                    if (viewModel.IsDirty && !SaveProject(false)) return;
                    // Makes this computer's file the cloud's newest version.
                    var kept = await AppCloud.Sync.KeepLocalAsync(file, CancellationToken.None);
                    AppCloud.Set(CloudStatus.Synced, kept.Message);
                    break;
                case ConflictChoice.UseCloud:
                    if (viewModel.IsDirty && !SaveProject(false)) return;
                    var restored = await AppCloud.Sync.UseCloudAsync(file, CancellationToken.None);
                    // The restored file is reopened so the workspace matches what is now on disk.
                    OpenProject(file);
                    AppCloud.Set(CloudStatus.Synced, restored.Message);
                    MessageBox.Show(this, restored.Message, "BRIDADEX Cloud", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case ConflictChoice.CreateCopy:
                    if (viewModel.IsDirty && !SaveProject(false)) return;
                    // The cloud version is first written out as a separate project, and only then
                    // is the local file pushed, so neither version is lost.
                    var copy = await AppCloud.Sync.SaveCloudCopyAsync(file, CancellationToken.None);
                    var resolved = await AppCloud.Sync.KeepLocalAsync(file, CancellationToken.None);
                    AppCloud.Set(CloudStatus.Synced, resolved.Message);
                    MessageBox.Show(this, "The cloud's version was saved as a separate project:\n" + copy
                        + "\n\nThis computer's project is now the cloud's newest version.",
                        "BRIDADEX Cloud", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                // The window was closed without a choice; the conflict status stays so the Cloud
                // window can still settle it later.
                default:
                    AppCloud.Set(CloudStatus.Conflict, "Project changed in another location. Open Cloud to decide.");
                    break;
            }
        }
        catch (CloudException exception)
        {
            // A cloud failure marks the connection offline with its message, in addition to
            // telling the surveyor.
            AppCloud.Set(CloudStatus.Offline, exception.Message);
            MessageBox.Show(this, exception.Message, "BRIDADEX Cloud", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (IOException exception)
        {
            // Local file errors leave the cloud status as it was and only report the problem.
            MessageBox.Show(this, "The project file could not be read or written: " + exception.Message,
                "BRIDADEX Cloud", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            resolvingCloud = false;
        }
    }

    /// <summary>Open the survey-control database for the current project.</summary>
    private void OnControlDatabaseClicked(object sender, RoutedEventArgs e) => OpenControlDatabase();

    /// <summary>Open the database, first explaining why a control selection was refused.</summary>
    private void OpenControlDatabase(string? why = null)
    {
        // The database window needs its own licence feature; a refusal leaves everything as it
        // was.
        if (!AppLicense.Require(LicensedFeature.ControlDatabase, this)) return;
        var database = ControlDatabaseViewModel.Database;
        // With no control database loaded, this does nothing.
        if (database is null) return;
        // An open database window is restored if minimised, brought forward and given the new
        // guidance instead of opening a second one.
        if (controlDatabaseWindow is { IsLoaded: true } existing)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            existing.ShowGuidance(why);
            return;
        }
        // The centre and CRS are passed as lambdas, so the model reads the project's current
        // values each time it needs them. The plan's State is read once, when the window is
        // created.
        var model = new ControlDatabaseViewModel(database,
            () => viewModel.ParcelCentre,
            () => viewModel.CoordinateSystem,
            viewModel.PlanSettings?.State);
        var window = new ControlDatabaseWindow(model, database, this, viewModel.CoordinateSystem) { Owner = this };
        // Closing detaches the model and clears the field, so the next request builds a fresh
        // window against the current project.
        window.Closed += (_, _) => { model.Detach(); controlDatabaseWindow = null; };
        controlDatabaseWindow = window;
        window.Show();
        window.ShowGuidance(why);
    }

    /// <inheritdoc />
    public void UseControls(IReadOnlyList<ControlRecord> controls, bool survey) => UseControls(controls, survey, replace: false);

    /// <inheritdoc />
    public void UseNearest(IReadOnlyList<ControlRecord> controls)
    {
        // The current settings object is kept so a reference comparison can tell whether
        // UseControls actually produced a new selection.
        var before = viewModel.ControlSurvey;
        UseControls(controls, survey: true, replace: true);
        // A cancelled or empty selection leaves the open session and its edits alone.
        if (ReferenceEquals(before, viewModel.ControlSurvey)) return;
        // Only reached when UseControls replaced the selection, so the mapping session is rebuilt
        // from it.
        OpenControlMapping();
    }

    private void OpenControlMapping()
    {
        // The selection is checked against the project's control; an unusable selection returns
        // without opening anything.
        var selection = viewModel.ControlSurvey;
        var (ok, _) = DalveDex.Survey.Control.ControlSelectionCheck.Check(
            selection?.KnownStations,
            id => viewModel.Control.Contains(id));
        if (!ok) return;
        // Close fires the window's Closed handler, which writes its model's settings back into
        // viewModel.ControlSurvey. The next line restores the selection made above, so the new
        // session starts from it rather than from the stale one.
        if (controlMappingWindow is { IsLoaded: true } stale)
        {
            // The open session is stale. Close it without saving, then create one from the selection above.
            stale.Close();
            viewModel.ControlSurvey = selection;
        }
        // With no session left open, this builds a new one from viewModel.ControlSurvey.
        OpenWorkingControlSurvey();
    }

    // A database record within a metre of a project station is probably the same physical station:
    // keeping both would duplicate the traverse closure and every adjustment that uses it.
    private void UseControls(IReadOnlyList<ControlRecord> controls, bool survey, bool replace)
    {
        // The licence is demanded before the arguments are checked or anything is changed.
        LicenseGate.Demand(LicensedFeature.ControlDatabase);
        ArgumentNullException.ThrowIfNull(controls);
        // An empty list changes nothing, not even the survey selection.
        if (controls.Count == 0) return;
        // The panel already keeps one family per survey; rechecked here because the menu is not the only caller.
        if (controls.Select(c => c.Family).Distinct().Count() != 1)
        {
            MessageBox.Show(this, "Controls of different types cannot be used together in one survey.",
                "Control database", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }
        // Family and order are taken from the first record; the check above guarantees that every
        // record shares the family.
        var family = controls[0].Family;
        var order = controls[0].Order;
        // A project's first control survey starts with the peg prefix chosen in Settings.
        var pegPrefix = UserSettings.Load(paths.Settings).DefaultPegPrefix;
        // When the project has no control survey yet, one is started with the peg prefix from
        // Settings, trimmed, or "NL" when that setting is blank.
        var project = viewModel.ControlSurvey ?? new Data.Project.ControlSurveySettings
            { PegPrefix = string.IsNullOrWhiteSpace(pegPrefix) ? "NL" : pegPrefix.Trim() };
        // Known stations whose identifier classifies to another family. Identifiers the classifier
        // does not recognise are not counted.
        var others = project.KnownStations.Where(id =>
            ControlClassification.Classify(id) is { } found && found.Family != family).ToList();
        // Asked only when the records become survey stations. Anything but OK aborts before any
        // control is added. When survey is false, the other family is neither asked about nor
        // removed.
        if (survey && others.Count > 0 && MessageBox.Show(this,
                $"The control survey uses {string.Join(", ", others)} ({ControlClassification.Classify(others[0])!.Family}). " +
                $"One survey uses one control type: replace them with {family} controls?",
                "Control database", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // added collects new stations, conflicts collects names already present at another
        // coordinate, and useExisting maps a database record id to the project station chosen in
        // its place.
        var added = new List<ControlPoint>();
        var conflicts = new List<string>();
        var useExisting = new Dictionary<long, string>();
        // Records are handled in the order given, so the surveyor is asked about near matches in
        // that order.
        foreach (var record in controls)
        {
            // Names are trimmed before every comparison and before storage, so " A1 " and "A1" are
            // one station.
            var name = record.Name.Trim();
            // The near-duplicate search runs only for names the project does not already have; a
            // same-name match is handled further down.
            if (!viewModel.Control.Contains(name))
            {
                // Probably the same station at a different identifier. Asking is the only safe answer.
                var nearby = viewModel.Control.Points
                    .Where(point => point.AgreesWith(record.Crs))
                    .Select(point => (point, d: SurveyMath.HorizontalDistance(point.Position, record.Position).Metres))
                    .Where(x => x.d < 1.0)
                    .OrderBy(x => x.d).FirstOrDefault();
                // A default tuple has a null point, so this is true only when some project station
                // in the record's CRS lies less than 1.0 m away. For example, a record 0.250 m
                // from project station P3 leads to the prompt naming P3.
                if (nearby.point is not null)
                {
                    var answer = MessageBox.Show(this,
                            $"{name} from the control database is {nearby.d:F3} m from the project's {nearby.point.Id}. Are they the same station?\n\n" +
                            $"Yes: use the project's {nearby.point.Id} (its coordinates are kept).\n" +
                            $"No: add {name} as a separate station.", "Control database",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    // Cancel stops the whole import; stations already collected in added are
                    // discarded along with the rest.
                    if (answer == MessageBoxResult.Cancel) return;
                    // Yes maps the record to the existing station and adds no point, so the
                    // project's coordinates for that station are kept.
                    if (answer == MessageBoxResult.Yes) { useExisting[record.Id] = nearby.point.Id; continue; }
                }
            }
            // A station with the same name is never replaced: it is kept as it is, whether or not
            // the coordinates agree.
            var found = viewModel.Control.Find(name);
            if (found is not null)
            {
                // Coordinates 1 cm or more apart horizontally are reported; closer ones are
                // silently treated as the same station.
                if (!SurveyMathSame(found.Position, record.Position)) conflicts.Add(name);
                continue;
            }
            // New stations take the record's coordinate and CRS, with order, description and
            // provenance filled in from the record.
            added.Add(ControlPoint.Create(name, record.Position, record.Crs) with
            {
                Order = ControlClassification.Describe(order),
                Description = $"{family} ({ControlClassification.Describe(order)})",
                Source = SourceOf(record),
                // What this record is, kept beside the coordinate. Without it the project cannot say which
                // dataset or version a station came from, and a revised record imports unnoticed.
                Notes = FormattableString.Invariant($"Database id {record.Id}; family {family}; order {order}; imported {record.ImportedAt:yyyy-MM-dd}; source layer {record.SourceLayer}."),
            });
        }
        // The conflict message is informational only; the rest of the import goes on.
        if (conflicts.Count > 0)
            MessageBox.Show(this, $"The project already has control named {string.Join(", ", conflicts)} at a different coordinate; " +
                "it was left as it is. Rename or remove it first if the database's should be used.",
                "Control database", MessageBoxButton.OK, MessageBoxImage.Information);
        // The stations' coordinate system may not be the project's; the transformation a conflicting
        // set of coordinates needs is the surveyor's call and is recorded with the project.
        if (added.Count > 0)
        {
            // A null result means the surveyor cancelled the CRS decision. Nothing is added, and
            // the survey selection is not changed.
            var checkedStations = ResolveControlCrs(added);
            if (checkedStations is null) return;
            viewModel.AddControl(checkedStations);
        }
        // A plain add to project control ends here; only survey use changes the known stations.
        if (!survey) return;
        // Each record resolves to the project station it was matched to, or otherwise to its own
        // trimmed name. Only identifiers present in project control now are kept, so a record
        // whose add was cancelled drops out.
        var ids = controls.Select(c => useExisting.GetValueOrDefault(c.Id, c.Name.Trim())).Where(viewModel.Control.Contains).Distinct().ToList();
        // If no record resolved to a project station, the selection is left as it was.
        if (ids.Count == 0) return;
        // With replace, the new ids become the whole selection. Otherwise the old stations of the
        // other family are dropped and the new ids are appended, keeping first-seen order. For
        // example, known [A, B] with B of another family, plus ids [C, A], gives [A, C].
        var stations = replace ? ids : project.KnownStations.Where(id => !others.Contains(id)).Union(ids).Distinct().ToList();
        // The traverse order is reset to the station list. Callouts survive only if every one is
        // still a station; otherwise the first id becomes the only callout. The entry station is
        // kept only when it is still among the stations.
        viewModel.ControlSurvey = project with
        {
            KnownStations = stations, TraverseOrder = stations, KnownSymbol = ControlClassification.SymbolFor(order),
            Callouts = project.Callouts.Count > 0 && project.Callouts.All(stations.Contains) ? project.Callouts : [ids[0]],
            EntryStation = project.EntryStation is { } entry && stations.Contains(entry) ? entry : null,
        };
        // The message tells the surveyor the next step, which is opening the Control Survey
        // window.
        viewModel.StatusMessage = $"{string.Join(", ", ids)} ({family}) are the control survey's known stations. Open Survey, Control Survey to set up the traverse.";
    }

    /// <inheritdoc />
    public void ShowOnMap(IReadOnlyList<ControlRecord> controls)
    {
        // Showing records turns the database layer on and highlights exactly the given record ids,
        // replacing any earlier highlight.
        ArgumentNullException.ThrowIfNull(controls);
        viewModel.ShowDatabaseControls = true;
        viewModel.Workspace.DatabaseLayer.Highlighted = controls.Select(c => c.Id).ToHashSet();
        // The zoom frames the records together with the project's survey points, so the view shows
        // where the controls sit relative to the parcel.
        var points = new List<DalveDex.Geometry.Coordinate>();
        points.AddRange(controls.Select(c => c.Position));
        points.AddRange(viewModel.SurveyPoints.Select(p => p.Position));
        // With no records and no survey points there is nothing to frame, and the camera is left
        // as it is.
        if (points.Count > 0)
        {
            viewModel.Workspace.Camera.ZoomTo(BoundingBox.FromCoordinates(points), 0.15);
            viewModel.Workspace.RequestRedraw();
        }
        // Brings the main window in front of the database window that asked for the map.
        Activate();
    }

    /// <summary>Use the database control under the last map click as part of the survey.</summary>
    private void OnDatabaseControlClicked(object sender, RoutedEventArgs e)
    {
        // The licence is checked first, and nothing happens when there is no database record under
        // the last click.
        if (!AppLicense.Require(LicensedFeature.ControlDatabase, this)) return;
        if (viewModel.ClickedDatabaseControl is not { } record) return;
        // Records not yet accepted in the database cannot be used; the message points to where
        // they can be accepted.
        if (!record.IsValid)
        {
            MessageBox.Show(this, $"{record.Name} is held back for review. Accept its coordinate in the control database first.",
                "Control database", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A sender tagged "survey" also makes the record a known station; any other sender only
        // adds it to project control.
        UseControls(new[] { record }, (sender as FrameworkElement)?.Tag as string == "survey");
    }

    /// <summary>Where the record came from, kept on the imported station beside its coordinates.</summary>
    private static string SourceOf(ControlRecord record)
    {
        // Official records are labelled with the official dataset's name and version when the
        // database provides them. Everything else falls back to the local database's name and
        // version, or to a default label at version 1.
        var database = ControlDatabaseViewModel.Database;
        // Official records name the dataset and its version. Others fall back to the local
        // database's name and version, or to "BRIDADEX" v1 when there is none.
        return record.IsOfficial && database?.OfficialInfo is { } official
            ? $"Official dataset: {official.Name} (dataset version {official.DatasetVersion}, {record.SourceFile})"
            : $"Control database: {database?.Info?.Name ?? "BRIDADEX"} v{database?.Info?.Version ?? 1} ({record.SourceFile})";
    }

    // The right-click menu over the control overlay.
    private void ShowRouteMenu(OverlayHit? hit, Coordinate at)
    {
        // The menu appears only when the right-click hit an overlay item and the canvas exists.
        // Its regenerate entry reuses OnRouteEditClicked through a throwaway element tagged
        // "regenerate".
        if (hit is { } found && Canvas is { } view)
            RouteMenu.Show(this, view, viewModel.ControlOverlay, viewModel.Workspace.History, found, at,
                viewModel.SurveyPoints, () => OnRouteEditClicked(new FrameworkElement { Tag = "regenerate" }, new()),
                null, null);
    }

    /// <summary>
    /// Same station when the horizontal distance is under 0.01 m; elevation is not compared. For
    /// example, points 0.004 m apart match, while 0.02 m apart is a conflict.
    /// </summary>
    private static bool SurveyMathSame(Coordinate a, Coordinate b) => SurveyMath.HorizontalDistance(a, b).Metres < 0.01;

    /// <summary>Project Hub catalogue kept beside the other application data.</summary>
    private ProjectHubCatalog HubCatalog => hub ??= new ProjectHubCatalog(paths.Root);
    /// <summary>
    /// Backing field for the lazily created Hub catalogue, which is built on first use under the
    /// application data root.
    /// </summary>
    private ProjectHubCatalog? hub;
    /// <summary>
    /// Created on first use; OnClosing reads the field directly, so a session that never used
    /// recovery does not create one just to end it.
    /// </summary>
    private SessionRecovery Recovery => recovery ??= new SessionRecovery(paths.Root);
    private SessionRecovery? recovery;
    /// <summary>
    /// Created by the first ShowWorkspace call and never replaced; it ticks every 15 s, and
    /// AutoSaveAsync decides whether a snapshot is due.
    /// </summary>
    private DispatcherTimer? autosave;
    /// <summary>
    /// Initialised at construction, so the first snapshot waits a full configured interval after
    /// startup.
    /// </summary>
    private DateTimeOffset lastRecoveryWrite = DateTimeOffset.UtcNow;
    /// <summary>
    /// The tick handler is async, so this flag stops a later tick from starting a second snapshot
    /// while one is still being written.
    /// </summary>
    private bool recoveryWriteInProgress;
    /// <summary>
    /// Set while the window closes, so a snapshot that is still running is not promoted to the
    /// recovery file.
    /// </summary>
    private bool closingRecovery;
    /// <summary>
    /// Bumped by saves, project switches and closed child windows. A snapshot begun under an older
    /// value is thrown away when it finishes.
    /// </summary>
    private int recoveryGeneration;
    /// <summary>
    /// Elements whose Uid starts with this prefix, followed by a LicensedFeature name, are dimmed
    /// and given a denial tooltip by ApplyEntitlements.
    /// </summary>
    private const string UidPrefix = "license:";
    /// <summary>
    /// Each licensed element's own tooltip, captured once, so it comes back when the feature
    /// becomes allowed again.
    /// </summary>
    private readonly Dictionary<FrameworkElement, object?> originalToolTips = new();

    /// <summary>The start surface up; panels and canvas are not bound until a project opens.</summary>
    internal void StartHub()
    {
        // Recent projects are adopted into the Hub catalogue first, so they appear as cards on the
        // first show.
        foreach (var path in recentProjects.Entries) HubCatalog.Adopt(path);
        Hub.SetupRequested += (_, workflow) => CreateProjectFromHub(workflow);
        Hub.OpenRequested += (_, _) => OnOpenProjectClicked(this, new RoutedEventArgs());
        // Import needs the workspace, so the workspace is shown before the import wizard opens.
        Hub.ImportRequested += (_, _) => { ShowWorkspace(); ImportCoordinates(); };
        // Picking the project that is already open, compared case-insensitively, returns to it
        // without reloading. Any other pick asks about unsaved changes first.
        Hub.OpenProjectRequested += (_, path) =>
        {
            if (string.Equals(path, viewModel.ProjectPath, StringComparison.OrdinalIgnoreCase)) ShowWorkspace();
            else if (ConfirmDiscardingChanges()) OpenProject(path);
        };
        Hub.ReturnRequested += (_, _) => ShowWorkspace();
        Hub.DeleteRequested += (_, path) => DeleteProject(path);
        Hub.ActionRequested += (_, key) => RunHubAction(key);
        // The Hub is the first surface shown after load; the canvas is not created until a project
        // is shown.
        ShowHub();
    }

    /// <summary>Show the Project Hub and hide the workspace.</summary>
    internal void ShowHub()
    {
        // The current project is named only when one is open: its file name, otherwise its project
        // name, otherwise "Untitled survey". A null name tells the Hub there is nothing to return
        // to.
        Hub.Show(HubCatalog, viewModel.HasOpenProject ? Path.GetFileName(viewModel.ProjectPath) ?? viewModel.ProjectName ?? "Untitled survey" : null,
            viewModel.IsDirty ? "Unsaved changes" : "Saved project");
        // The Hub and the workspace are shown alternately: one is collapsed whenever the other is
        // visible.
        WorkspaceSurface.Visibility = Visibility.Collapsed;
        Hub.Visibility = Visibility.Visible;
        Hub.Focus();
    }

    /// <summary>Bind the workspace and return from the Project Hub.</summary>
    internal void ShowWorkspace()
    {
        // The canvas and its event handlers are created only once, on the first call.
        EnsureCanvas();
        // The timer is started once; the configured autosave interval is enforced inside
        // AutoSaveAsync, not by the timer itself.
        if (autosave is null)
        {
            autosave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            autosave.Tick += async (_, _) => await AutoSaveAsync();
            autosave.Start();
        }
        Hub.Visibility = Visibility.Collapsed;
        WorkspaceSurface.Visibility = Visibility.Visible;
        // A project is open from here on; a crash from now must be recoverable.
        Recovery.Begin(viewModel.ProjectPath, Recovery.RecoveryPath(viewModel.ProjectPath, ".geoproj"));
        // The canvas takes focus so single-key tool shortcuts work straight away.
        Canvas?.Focus();
    }

    /// <summary>Remember the open project on the Project Hub after a save or open.</summary>
    internal void RecordOnHub()
    {
        // A null card means there is nothing to record yet, and the Hub is left unchanged.
        var record = viewModel.HubCard();
        if (record is null) return;
        HubCatalog.Record(record);
        // The card is recorded even if the thumbnail cannot be written; file and permission errors
        // while writing it are ignored.
        try { viewModel.WriteThumbnail(HubCatalog.ThumbnailPath(record.Path)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private void OnHomeClicked(object sender, RoutedEventArgs e) => ShowHub();

    /// <summary>Close the current project, asking first if there are unsaved changes, and show the Hub.</summary>
    private void OnCloseProjectClicked(object sender, RoutedEventArgs e)
    {
        // Declining the unsaved-changes prompt leaves the project open and the workspace visible.
        if (!ConfirmDiscardingChanges()) return;
        // Child windows are closed first, while the old project is still loaded, so their Closed
        // handlers write into it rather than into the blank project created next.
        CloseChildPlanWindows();
        viewModel.NewProject();
        // Marks the recovery session as ended, so no crash is reported for this project at the
        // next start.
        Recovery.End();
        ShowHub();
    }

    /// <summary>Start a project from the Hub: a blank name, site, surveyor and CRS, then the workflow route.</summary>
    private void CreateProjectFromHub(string workflow)
    {
        // Each workflow needs its own licence feature as well as NewProject; an unknown workflow
        // key throws.
        var onlyWith = workflow switch
        {
            "normal" => LicensedFeature.SurveyPlan,
            "composite" => LicensedFeature.CompositePlotter,
            "estate" => LicensedFeature.EstateLayout,
            "control-survey" => LicensedFeature.ControlSurvey,
            _ => throw new ArgumentOutOfRangeException(nameof(workflow)),
        };
        // Both licences are checked before the dialog opens, so an unlicensed surveyor does not
        // fill it in for nothing.
        if (!AppLicense.Require(LicensedFeature.NewProject, this)
            || !AppLicense.Require(onlyWith, this))
            return;
        var window = new NewProjectWindow(workflow) { Owner = this };
        // The licences are checked again after the dialog, because they can change while it is
        // open. Unsaved work is only asked about at the end, after the surveyor has committed to a
        // new project.
        if (window.ShowDialog() != true || !AppLicense.Allows(LicensedFeature.NewProject) || !AppLicense.Allows(onlyWith) || !ConfirmDiscardingChanges()) return;

        var plan = window.Plan;
        // The dialog's plan settings, CRS and names become the new project's metadata.
        var project = new SurveyProject
        {
            Metadata = new ProjectMetadata
            {
                Name = window.ProjectName,
                Client = plan.Client,
                Location = plan.Location,
                Surveyor = plan.Surveyor,
                CoordinateSystem = window.Crs,
                PlanSettings = plan,
                CompositeSession = window.Workflow == "composite"
                    ? new CompositeSessionSettings
                    { Title = window.ProjectName, Paper = plan.Paper, Landscape = plan.Orientation != "Portrait",
                      CustomWidth = plan.CustomWidthMillimetres, CustomHeight = plan.CustomHeightMillimetres }
                    : null,
            },
        };
        // The folder and the file are created before the project is applied, so the new project
        // has a path from the start.
        try
        {
            // The dialog supplies a full path, so its directory is created if missing.
            Directory.CreateDirectory(Path.GetDirectoryName(window.ProjectPath)!);
            ProjectStore.Create(project, window.ProjectPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            MessageBox.Show(this, "The project could not be created.\n\n" + exception.Message, "New project",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Applying the project closes old child windows, records recents and the Hub card, and
        // shows the workspace.
        ApplyOpenedProject(window.ProjectPath, project);
        Hub.Used(workflow);
        // Composite and estate projects open their workflow window at once; the others get a hint
        // on the status bar instead.
        if (workflow is "composite" or "estate") RunHubAction(workflow);
        else if (workflow == "control-survey") viewModel.StatusMessage = "Import or enter coordinates, then choose Control Mapping Plan from the Survey menu.";
        else viewModel.StatusMessage = "Project created. Import or enter coordinates to begin.";
    }

    /// <summary>Delete a project file by putting it in the Recycle Bin, removing it from recents and the Hub.</summary>
    private void DeleteProject(string path)
    {
        // The open project cannot be deleted; the comparison is case-insensitive.
        if (string.Equals(path, viewModel.ProjectPath, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "That project is open. Close it (File → Close Project) before deleting it.",
                "Delete project", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The prompt's default button is No.
        if (MessageBox.Show(this, "Delete this project?\n\n" + path + "\n\nThe project file goes to the Recycle Bin, from where it can be restored.",
                "Delete project", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            // The file goes to the Recycle Bin, and only error dialogs from the shell are shown. A
            // cancelled shell operation is caught below as OperationCanceledException.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            // The Hub card and the recent entry are removed only after the file has gone.
            HubCatalog.Remove(path);
            recentProjects.Remove(path);
            RefreshRecentProjects();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            MessageBox.Show(this, "The project could not be deleted.\n\n" + exception.Message,
                "Delete project", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The Hub is refreshed on both success and failure.
        Hub.Refresh();
    }

    /// <summary>Route a tile click or entry-column button to the method already in this code.</summary>
    private void RunHubAction(string key)
    {
        // One shared empty event args object serves every handler called as if from a menu.
        var empty = new RoutedEventArgs();
        switch (key)
        {
            case "normal": OnNormalSurveyPlanClicked(this, empty); break;
            case "cad-parcel": OnSelectParcelFromCadClicked(this, empty); break;
            case "report": OnParcelReportClicked(this, empty); break;
            case "parcels": OnManageParcelsClicked(this, empty); break;
            case "composite": OnCompositePlotterClicked(this, empty); break;
            case "estate": OnEstateLayoutClicked(this, empty); break;
            case "workspace": ShowWorkspace(); break;
            case "control-add": OnAddControlPointClicked(this, empty); break;
            case "control-import": OnImportControlClicked(this, empty); break;
            case "control-connect": OnConnectControlClicked(this, empty); break;
            case "control-schedule": OnControlScheduleClicked(this, empty); break;
            // Opens the Survey menu and its Control Tools submenu so the surveyor can pick a tool
            // there.
            case "control-tools": ShowWorkspace(); SurveyMenu.IsSubmenuOpen = true; ControlToolsMenu.IsSubmenuOpen = true; break;
            case "updates": OnCheckForUpdatesClicked(this, empty); break;
            case "about": OnAboutClicked(this, empty); break;
            case "ocr-import": OnImportSurveyPlanClicked(this, empty); break;
            case "control-survey": OnControlSurveyClicked(this, empty); break;
            case "database": OnControlDatabaseClicked(this, empty); break;
            case "templates": OnTemplateManagerClicked(this, empty); break;
            case "plan": OnGenerateSurveyPlanClicked(this, empty); break;
            case "text-import": ShowWorkspace(); ImportCoordinateText(); break;
            case "cloud": ShowCloudWindow(); break;
            case "cad-import": ShowWorkspace(); ImportCad(); break;
            case "crs-browse": BrowseCrs(); break;
            // With a project open this changes its CRS; without one it only browses the CRS
            // catalogue.
            case "crs": if (viewModel.HasOpenProject) ChangeProjectCrs(); else BrowseCrs(); break;
            case "nno": OnNnoConversionClicked(this, empty); break;
            case "convert": OnCoordinateConversionClicked(this, empty); break;
            case "settings": OnSettingsClicked(this, empty); break;
            default:
                // Keys such as "basemap:x" show the workspace and pass the text after the colon,
                // here "x", to the basemap command. Unknown keys are ignored.
                if (key.StartsWith("basemap:", StringComparison.Ordinal))
                {
                    ShowWorkspace();
                    viewModel.SetBasemapCommand.Execute(key["basemap:".Length..]);
                }
                break;
        }
    }

    /// <summary>Periodic recovery snapshot of open unsaved work. Never modifies the user project.</summary>
    private async Task AutoSaveAsync()
    {
        // Settings are reread on every tick, so a changed interval applies without a restart.
        int configured = UserSettings.Load(paths.Settings).AutoSaveMinutes;
        // Skips the tick while closing, while a snapshot is already running, when autosave is off
        // (0 or less), or before the interval has passed. The interval is clamped to 1 to 1440
        // minutes, so a setting of 5 waits 5 minutes after the last write.
        if (closingRecovery || recoveryWriteInProgress || configured <= 0 || DateTimeOffset.UtcNow - lastRecoveryWrite < TimeSpan.FromMinutes(Math.Clamp(configured, 1, 1440)))
            return;
        // Plan-window edits are pulled in first so they count towards the dirty check and appear
        // in the snapshot.
        FlushPlanWindows();
        // A clean project needs no recovery copy.
        if (!viewModel.IsDirty) return;
        recoveryWriteInProgress = true;
        string original = viewModel.ProjectPath;
        // The generation and project path are captured now and compared after the write, to detect
        // a save or project switch that happened during the await.
        int revision = recoveryGeneration;
        string path = Recovery.RecoveryPath(original, ".geoproj");
        // Each snapshot goes to its own uniquely named candidate file beside the recovery file, so
        // a half-written snapshot never replaces a good one.
        string candidate = path + ".candidate-" + Guid.NewGuid().ToString("N");
        try
        {
            // The snapshot is captured on the UI thread, before work moves to the background.
            var snapshot = viewModel.CaptureRecoverySnapshot();
            // The candidate is written off the UI thread and then loaded read-only, so a file that
            // cannot be read back fails here instead of becoming the recovery copy.
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Recovery.RecoveryFolder);
                ProjectStore.Save(snapshot, candidate);
                ProjectStore.LoadReadOnly(candidate);
            });
            // Promoted only if the window is not closing, no save or project change bumped the
            // generation, the same project is open, and it still has unsaved work.
            if (!closingRecovery && revision == recoveryGeneration && original == viewModel.ProjectPath && viewModel.IsDirty)
            {
                // The previous recovery copy is kept as ".previous" before it is overwritten.
                if (File.Exists(path)) File.Copy(path, path + ".previous", true);
                // Replaces the recovery file in one move, overwriting the old one.
                File.Move(candidate, path, true);
                // The recovery session now points at the new copy, which OfferRecovery finds after
                // a crash.
                Recovery.Begin(original, path);
                lastRecoveryWrite = DateTimeOffset.UtcNow;
                RecoverySaveStatus.Text = $"Recovery saved {DateTime.Now:HH:mm}";
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ProjectFormatException or Microsoft.Data.Sqlite.SqliteException or NotSupportedException)
        {
            // A failure still counts as a write, so the next attempt waits a full interval instead
            // of retrying on every 15 s tick.
            lastRecoveryWrite = DateTimeOffset.UtcNow;
            RecoverySaveStatus.Text = "Recovery save failed — use Save";
            RecoverySaveStatus.ToolTip = exception.Message;
        }
        finally
        {
            // After a successful move the candidate no longer exists; after a failure or a
            // discarded snapshot, it is deleted here.
            try { if (File.Exists(candidate)) File.Delete(candidate); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            // Cleared last, so no other snapshot can start until the candidate has been cleaned
            // up.
            recoveryWriteInProgress = false;
        }
    }

    /// <summary>
    /// Called after a successful save. Bumping the generation makes any snapshot still being
    /// written be discarded rather than restore stale data.
    /// </summary>
    private void ClearSavedRecovery(string original)
    {
        recoveryGeneration++;
        string path = Recovery.RecoveryPath(original, ".geoproj");
        // Both the recovery copy and its ".previous" backup are deleted; files that cannot be
        // deleted are left in place without a message.
        foreach (var file in new[] { path, path + ".previous" })
            try { if (File.Exists(file)) File.Delete(file); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        RecoverySaveStatus.Text = $"Saved {DateTime.Now:HH:mm}";
    }

    /// <summary>
    /// Returns true only when a project ended up open, which tells OnLoaded not to open a file from
    /// the command line as well.
    /// </summary>
    private bool OfferRecovery()
    {
        // After an unexpected shutdown, offer the autosaved recovery copy; the original is never overwritten.
        if (Recovery.Unclean() is not { } unclean) return false;
        // The project path is null for a project that was never saved; the recovery path is null
        // when nothing unsaved was captured.
        var (projectPath, recoveryPath) = unclean;
        // The session is ended before the surveyor is asked, so dismissing the prompt does not
        // bring it back at the next start.
        Recovery.End();
        string friendlyName = projectPath ?? "an unsaved project";
        // Without a recovery copy there is only a notice.
        if (recoveryPath is null)
        {
            MessageBox.Show(this, "An unexpected shutdown was detected while " + friendlyName +
                " was open. There were no unsaved changes to recover.", "BRIDADEX", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var answer = MessageBox.Show(this, "An unexpected shutdown was detected.\n\nProject: " + friendlyName +
            "\n\nYes: open the recovered copy (your original file is not changed; save it where you choose)." +
            "\nNo: open the original project.\nCancel: dismiss.", "BRIDADEX recovery",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        // The view model's OpenProject is taken to have succeeded when it returns null. The
        // recovered copy is marked as recovered, so it still has to be saved somewhere the
        // surveyor chooses.
        if (answer == MessageBoxResult.Yes && viewModel.OpenProject(recoveryPath) is null)
        {
            viewModel.MarkRecovered();
            ShowWorkspace();
            return true;
        }
        // No opens the original only when it still exists, and returns whether it opened.
        if (answer == MessageBoxResult.No && projectPath is { } original && File.Exists(original)) return OpenProject(original);
        return false;
    }

    /// <summary>Keep this window in step with the licence: tagged controls are dimmed and carry the reason.</summary>
    private void StartLicenceEnforcement()
    {
        // Changes are posted through the dispatcher, so the controls are updated on the UI thread.
        AppLicense.Service.Changed += (_, _) => Dispatcher.BeginInvoke(ApplyEntitlements);
        // The first pass runs once the logical tree is loaded, so every tagged element is found.
        Loaded += (_, _) => ApplyEntitlements();
    }

    /// <summary>Apply entitlement state to the already-created secondary workflow windows.</summary>
    internal void ApplyEntitlements()
    {
        // Cached licence state is dropped first, so every Allows call below sees the current
        // licence.
        AppLicense.Invalidate();
        foreach (var element in LicensedElements(this))
        {
            // The text after the prefix must name a LicensedFeature, for example a Uid of
            // "license:Cloud"; other Uids with the prefix are skipped.
            if (!Enum.TryParse<LicensedFeature>(element.Uid[UidPrefix.Length..], out var feature)) continue;
            bool allowed = AppLicense.Allows(feature);
            // The original tooltip is stored only the first time, so repeated passes restore it
            // instead of an earlier denial message.
            if (!originalToolTips.ContainsKey(element)) originalToolTips[element] = element.ToolTip;
            element.Opacity = allowed ? 1 : 0.5;
            element.ToolTip = allowed ? originalToolTips[element] : LicenseGate.Denial(feature);
        }
        // A control point cannot be placed without a control licence.
        if (!AppLicense.Allows(LicensedFeature.ControlTools)
            && viewModel.ActiveTool == SurveyTool.CreateControl)
            viewModel.ActiveTool = SurveyTool.Select;
        // Turns off the control-survey and database layers when their licences are withdrawn.
        if (!AppLicense.Allows(LicensedFeature.ControlSurvey)
            && viewModel.ShowControlSurvey)
            viewModel.ShowControlSurvey = false;
        if (!AppLicense.Allows(LicensedFeature.ControlDatabase)
            && viewModel.ShowDatabaseControls)
            viewModel.ShowDatabaseControls = false;
        // Open windows whose feature is no longer licensed are closed; their Closed handlers still
        // write settings back.
        if (!AppLicense.Allows(LicensedFeature.ControlSurvey)
            && controlMappingWindow is { IsLoaded: true } mapping) mapping.Close();
        if (!AppLicense.Allows(LicensedFeature.ControlDatabase)
            && controlDatabaseWindow is { IsLoaded: true } database) database.Close();
        if (!AppLicense.Allows(LicensedFeature.OcrImport)
            && planImportWindow is { IsLoaded: true } import) import.Close();
        if (!AppLicense.Allows(LicensedFeature.CompositePlotter)
            && compositeWindow is { IsLoaded: true } compositePlanner) compositePlanner.Close();
        // The normal plan model applies its own licence rules.
        normalPlanModel?.EnforceLicence();
        if (!AppLicense.Allows(LicensedFeature.EstateLayout) && estateWindow is not null) estateWindow.Close();
        // A withdrawn cloud licence shows the denial as the cloud status. When the licence returns
        // after such a status, a sync is started.
        if (!AppLicense.Allows(LicensedFeature.Cloud))
            AppCloud.Set(CloudStatus.NotLicensed, LicenseGate.Denial(LicensedFeature.Cloud));
        else if (AppCloud.Status == CloudStatus.NotLicensed) AppCloud.SyncOpenAsync(true);
    }

    /// <summary>
    /// Walks the logical tree depth-first and yields every element with a licence Uid, still
    /// descending into matched elements so nested tagged controls are found. Children that are not
    /// DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    private static IEnumerable<FrameworkElement> LicensedElements(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject node) continue;
            if (child is FrameworkElement element
                && element.Uid is { Length: > 0 } uid
                && uid.StartsWith(UidPrefix, StringComparison.Ordinal)) yield return element;
            foreach (var found in LicensedElements(node)) yield return found;
        }
    }

    /// <summary>
    /// A single click selects the layer; a double click also starts renaming it.
    /// </summary>
    private void OnLayerRowClicked(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LayerViewModel layer) return;
        viewModel.LayersPanel.SelectedLayer = layer;
        if (e.ClickCount != 2) return;
        layer.IsRenaming = true;
        // The rename box is found in the row's visual tree. Focus is set through the dispatcher so
        // it happens after the current click has been processed.
        if (sender is DependencyObject row && FindChild<TextBox>(row) is { } box)
            box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); });
    }

    /// <summary>
    /// Losing keyboard focus ends the rename the same way Enter does.
    /// </summary>
    private void OnLayerRenameDone(object sender, KeyboardFocusChangedEventArgs e) => EndRename(sender);

    /// <summary>
    /// Escape does not undo typed text; it only restores the layer's name when the field was left
    /// blank.
    /// </summary>
    private void OnLayerRenameKey(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape)) return;
        if (e.Key == Key.Escape
            && (sender as FrameworkElement)?.DataContext is LayerViewModel layer
            && string.IsNullOrWhiteSpace(layer.DisplayName))
            layer.DisplayName = layer.Name;
        EndRename(sender);
        e.Handled = true;
    }

    /// <summary>
    /// A blank display name is never kept: it falls back to the layer's name before renaming ends.
    /// </summary>
    private static void EndRename(object sender)
    {
        if ((sender as FrameworkElement)?.DataContext is not LayerViewModel layer) return;
        if (string.IsNullOrWhiteSpace(layer.DisplayName)) layer.DisplayName = layer.Name;
        layer.IsRenaming = false;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first descendant of type T, or null.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindChild<T>(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// Null until EnsureCanvas creates the canvas for the first shown project.
    /// </summary>
    private SurveyCanvasView? Canvas => CanvasHost.Content as SurveyCanvasView;

    /// <summary>
    /// Creates the canvas once and binds its workspace and theme to the view model through the
    /// DataContext. The workspace events are subscribed only then, so they are never attached
    /// twice.
    /// </summary>
    private void EnsureCanvas()
    {
        if (Canvas is not null) return;
        var canvas = new SurveyCanvasView();
        canvas.SetBinding(SurveyCanvasView.WorkspaceProperty, "Workspace");
        canvas.SetBinding(SurveyCanvasView.ThemeProperty, "CanvasTheme");
        CanvasHost.Content = canvas;
        viewModel.Workspace.ControlPointRequested += OnControlPointRequested;
        viewModel.Workspace.OverlayContextRequested += (_, request) => ShowRouteMenu(request.Item1, request.Item2);
    }

    /// <summary>
    /// Unsubscribes itself so the startup steps run once, even if Loaded is raised again.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        StartHub();
        StartCloud();
        CheckForUpdatesInBackground();
        // Deferred to ContextIdle so the Hub is laid out before any recovery prompt or
        // command-line open.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            // Nothing is opened if the window is hidden, a project is already open or dirty, or a
            // recovered project was opened.
            if (!IsVisible || viewModel.HasOpenProject || viewModel.IsDirty || OfferRecovery()) return;
            var args = Environment.GetCommandLineArgs();
            // Only a first argument ending in ".geoproj" is treated as a project to open.
            if (args.Length > 1 && args[1].EndsWith(".geoproj", StringComparison.OrdinalIgnoreCase)) OpenProject(args[1]);
        }));
    }

    /// <summary>
    /// Window-level key bindings. Ctrl+S saves in place and Ctrl+Shift+S always asks for a path;
    /// zoom has both main-keyboard and numeric-keypad keys.
    /// </summary>
    private void BindShortcuts()
    {
        AddBinding(viewModel.ToggleThemeCommand, Key.T, ModifierKeys.Control);
        AddBinding(new DelegateCommand(() => OnSettingsClicked(this, new RoutedEventArgs())), Key.OemComma, ModifierKeys.Control);
        AddBinding(new DelegateCommand(() => OnNewProjectClicked(this, new RoutedEventArgs())), Key.N, ModifierKeys.Control);
        AddBinding(new DelegateCommand(() => OnOpenProjectClicked(this, new RoutedEventArgs())), Key.O, ModifierKeys.Control);
        AddBinding(new DelegateCommand(() => SaveProject(false)), Key.S, ModifierKeys.Control);
        AddBinding(new DelegateCommand(() => SaveProject(true)), Key.S, ModifierKeys.Control | ModifierKeys.Shift);
        AddBinding(new DelegateCommand(ImportCoordinates), Key.I, ModifierKeys.Control);
        AddBinding(new DelegateCommand(ImportCoordinateText), Key.V, ModifierKeys.Control | ModifierKeys.Shift);
        AddBinding(viewModel.SelectAllCommand, Key.A, ModifierKeys.Control);
        // Undo and redo are attached through a separate helper that is given the execute and
        // can-execute delegates.
        EditorUndoShortcuts.Attach(this,
            () => viewModel.UndoCommand.Execute(null),
            () => viewModel.RedoCommand.Execute(null),
            () => viewModel.UndoCommand.CanExecute(null),
            () => viewModel.RedoCommand.CanExecute(null));
        AddBinding(new DelegateCommand(GenerateSurveyPlan), Key.P, ModifierKeys.Control);
        AddBinding(viewModel.DeleteSelectionCommand, Key.Delete, ModifierKeys.None);
        AddBinding(viewModel.ClearSelectionCommand, Key.Escape, ModifierKeys.None);
        AddBinding(viewModel.ZoomInCommand, Key.OemPlus, ModifierKeys.Control);
        AddBinding(viewModel.ZoomInCommand, Key.Add, ModifierKeys.Control);
        AddBinding(viewModel.ZoomOutCommand, Key.OemMinus, ModifierKeys.Control);
        AddBinding(viewModel.ZoomOutCommand, Key.Subtract, ModifierKeys.Control);
    }

    /// <summary>
    /// Each binding is added to the window's own InputBindings.
    /// </summary>
    private void AddBinding(ICommand command, Key key, ModifierKeys modifiers) =>
        InputBindings.Add(new KeyBinding(command, new KeyGesture(key, modifiers)));

    /// <summary>Single-key tool shortcuts on the canvas; typing in a text box is left alone.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base handling runs first, so keys already handled elsewhere, or typed into text boxes,
        // are left alone.
        ArgumentNullException.ThrowIfNull(e);
        base.OnKeyDown(e);
        if (e.Handled || e.OriginalSource is TextBoxBase) return;
        // Shift+Z is checked before the no-modifier rule below, which would otherwise reject it.
        if (Keyboard.Modifiers == ModifierKeys.Shift && e.Key == Key.Z)
        {
            viewModel.ZoomSelectionCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Every single-key shortcut below requires that no modifier is held.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        // Keys that choose a tool; any other key gives null and falls through to the toggles.
        SurveyTool? tool = e.Key switch
        {
            Key.V => SurveyTool.Select,
            Key.H => SurveyTool.Pan,
            Key.D => SurveyTool.MeasureDistance,
            Key.A => SurveyTool.MeasureArea,
            Key.I => SurveyTool.Identify,
            Key.P => SurveyTool.CreatePoint,
            Key.C => SurveyTool.CreateControl,
            Key.L => SurveyTool.CreateLine,
            Key.B => SurveyTool.CreateBoundary,
            _ => null,
        };
        if (tool is { } chosen)
        {
            viewModel.ActiveTool = chosen;
            e.Handled = true;
            return;
        }
        // G toggles the grid, S toggles snapping, and Z zooms to the drawing's extent.
        switch (e.Key)
        {
            case Key.G:
                viewModel.ShowGrid = !viewModel.ShowGrid;
                e.Handled = true;
                break;
            case Key.S:
                viewModel.SnapEnabled = !viewModel.SnapEnabled;
                e.Handled = true;
                break;
            case Key.Z:
                viewModel.ZoomExtentCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    private void OnImportCoordinatesClicked(object sender, RoutedEventArgs e) => ImportCoordinates();

    private void OnImportCoordinateTextClicked(object sender, RoutedEventArgs e) => ImportCoordinateText();

    /// <summary>
    /// Multi-parcel projects refuse a whole-survey import; parcels are added through Parcel Manager
    /// instead.
    /// </summary>
    private void ImportCoordinateText()
    {
        if (!CanReplaceSurvey()) return;
        var text = new CoordinateTextViewModel(viewModel.CoordinateSystem);
        var window = new CoordinateTextWindow(text) { Owner = this };
        // Only an accepted dialog applies the points, with the pasted text's CRS, boundary and
        // leg-annotation choices.
        if (window.ShowDialog() == true)
            viewModel.ApplyImport(text.Points, text.CoordinateSystem, text.ConnectBoundary, text.AnnotateLegs, text.Report, window.SourceName);
        Canvas?.Focus();
    }

    /// <summary>
    /// Same multi-parcel guard as the text import; the wizard starts with its own defaults rather
    /// than the project CRS.
    /// </summary>
    private void ImportCoordinates()
    {
        if (!CanReplaceSurvey()) return;
        var wizard = new ImportWizardViewModel();
        if (new ImportWizardWindow(wizard) { Owner = this }.ShowDialog() != true) return;
        // The wizard's issues become the import's validation report, and the file name without
        // extension becomes the source name, or "Imported coordinates" when there is no file.
        viewModel.ApplyImport(wizard.Points, wizard.CoordinateSystem, wizard.ConnectInFileOrder, wizard.AnnotateLegs,
            new ValidationReport(wizard.Issues.ToArray()),
            Path.GetFileNameWithoutExtension(wizard.FilePath ?? "Imported coordinates"));
        Canvas?.Focus();
    }

    private void OnImportCadClicked(object sender, RoutedEventArgs e) => ImportCad();

    /// <summary>
    /// The import dialog is given the open drawing's outlines and the project CRS.
    /// </summary>
    private void ImportCad()
    {
        if (!AppLicense.Require(LicensedFeature.CadImport, this)) return;
        // The open drawing's outlines, polygons closed back to their first vertex.
        var outlines = new List<IReadOnlyList<Coordinate>>();
        // Only polylines and polygons are offered; other entities are ignored.
        foreach (var entity in viewModel.Workspace.Drawing.Entities)
        {
            // Polygons are closed by repeating their first vertex, so [p0, p1, p2] becomes [p0,
            // p1, p2, p0].
            if (entity is CadPolyline polyline) outlines.Add(polyline.Vertices);
            else if (entity is CadPolygon polygon) outlines.Add([.. polygon.Vertices, polygon.Vertices[0]]);
        }
        var window = new CadImportWindow(viewModel.CoordinateSystem, outlines) { Owner = this };
        if (window.ShowDialog() == true && window.Result is { } result && window.Options is { } options)
        {
            // The count is the number of objects the view model imported; it is shown on the
            // status bar.
            int count = viewModel.ImportCad(result, options);
            ShowWorkspace();
            viewModel.StatusMessage = $"Imported {count:N0} objects from {Path.GetFileName(result.Path)}.";
            // Closed boundaries found in the newly imported drawing are offered as a parcel
            // straight away.
            var candidates = viewModel.DetectParcelCandidates();
            if (candidates.Count > 0) SelectParcelFromCad(candidates);
        }
        Canvas?.Focus();
    }

    private void OnSelectParcelFromCadClicked(object sender, RoutedEventArgs e) => SelectParcelFromCad();

    /// <summary>
    /// Detection is skipped when the caller already has candidates; otherwise the drawing is
    /// scanned now.
    /// </summary>
    private void SelectParcelFromCad(IReadOnlyList<ParcelCandidate>? detected = null)
    {
        if (!CanReplaceSurvey()) return;
        if (!AppLicense.Require(LicensedFeature.CadImport, this)) return;
        var candidates = detected ?? viewModel.DetectParcelCandidates();
        // With no closed boundary found, a message explains what a parcel must look like.
        if (candidates.Count == 0)
        {
            MessageBox.Show(this, "No closed parcel boundaries were detected in the CAD drawing.\n\n"
                + "Ensure the parcel forms a closed polygon, closed polyline, or connected lines.",
                "Select Parcel from CAD", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var window = new ParcelSelectionWindow(candidates, viewModel.Workspace.Drawing.Entities) { Owner = this };
        // Only a confirmed selection is applied as the survey parcel, and then the workspace is
        // shown.
        if (window.ShowDialog() == true && window.SelectedParcel is { } parcel)
        {
            viewModel.ApplyCadParcel(parcel, true);
            ShowWorkspace();
        }
        Canvas?.Focus();
    }

    /// <summary>Copy the open plan windows' settings into the project before it is saved or replaced.</summary>
    private void FlushPlanWindows()
    {
        // Each open plan window's current settings are copied into the project; closed windows are
        // skipped.
        if (normalPlanWindow is not null && normalPlanModel is { } plan) viewModel.PlanSettings = plan.ToSettings();
        if (controlMappingWindow is not null && controlMappingModel is { } mapping) viewModel.ControlSurvey = mapping.ToSettings();
    }

    /// <summary>
    /// Closes every child workflow window. The generation is bumped first, so a snapshot still
    /// being written for the outgoing state is discarded.
    /// </summary>
    private void CloseChildPlanWindows()
    {
        recoveryGeneration++;
        controlDatabaseWindow?.Close();
        estateWindow?.Close();
        compositeWindow?.Close();
        if (normalPlanWindow is { } planWindow)
        {
            // The fields are cleared before Close, so nothing in this window reads the closing
            // model. The window's own Closed handler still writes its settings back.
            normalPlanWindow = null;
            normalPlanModel = null;
            planWindow.Close();
        }
        if (controlMappingWindow is { } mappingWindow)
        {
            controlMappingWindow = null;
            controlMappingModel = null;
            mappingWindow.Close();
        }
    }

    /// <summary>
    /// New projects are started from the Hub, which is shown with its new-project tools.
    /// </summary>
    private void OnNewProjectClicked(object sender, RoutedEventArgs e)
    {
        ShowHub();
        Hub.ShowNewProjectTools();
    }

    /// <summary>
    /// The file is picked first; unsaved changes are asked about only once the surveyor has chosen
    /// something to open.
    /// </summary>
    private void OnOpenProjectClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open project",
            Filter = "BRIDADEX Project Files (*.geoproj)|*.geoproj",
            CheckFileExists = true,
        };
        // Declining to discard changes leaves the current project open.
        if (dialog.ShowDialog(this) == true && ConfirmDiscardingChanges()) OpenProject(dialog.FileName);
    }

    private void OnRecentProjectClicked(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the full path set by RefreshRecentProjects.
        if (sender is MenuItem { Tag: string path } && ConfirmDiscardingChanges()) OpenProject(path);
    }

    /// <summary>
    /// Returns false when loading fails, after the message has been shown.
    /// </summary>
    private bool OpenProject(string path)
    {
        SurveyProject project;
        try
        {
            project = ProjectStore.Load(path);
        }
        catch (Exception exception) when (exception is ProjectFormatException or IOException or UnauthorizedAccessException
            or FormatException or InvalidCastException or OverflowException or ArgumentException or NotSupportedException)
        {
            // A failed path is removed from recents only when the file is missing; a damaged file
            // stays listed.
            if (!File.Exists(path))
            {
                recentProjects.Remove(path);
                RefreshRecentProjects();
            }
            MessageBox.Show(this, "That project could not be opened.\n\n" + exception.Message, "Open project",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        ApplyOpenedProject(path, project);
        return true;
    }

    /// <summary>
    /// Child windows are closed before the project is replaced, so their Closed handlers write into
    /// the outgoing project, not the one being opened.
    /// </summary>
    private void ApplyOpenedProject(string path, SurveyProject project)
    {
        CloseChildPlanWindows();
        viewModel.ApplyProject(path, project);
        recentProjects.Add(path);
        RefreshRecentProjects();
        RecordOnHub();
        ShowWorkspace();
    }

    private void OnSaveProjectClicked(object sender, RoutedEventArgs e) => SaveProject(false);

    private void OnSaveProjectAsClicked(object sender, RoutedEventArgs e) => SaveProject(true);

    /// <summary>
    /// Returns true only when the file was written; a cancelled dialog or a save error returns
    /// false.
    /// </summary>
    private bool SaveProject(bool saveAs)
    {
        // Plan-window settings are copied in first so they are saved too.
        FlushPlanWindows();
        var path = viewModel.ProjectPath;
        // The old path is kept so its recovery copy can be cleared after a Save As to a new path.
        var previous = path;
        // A dialog is shown for Save As or for a project that has no path yet; its starting folder
        // is the current file's folder, if any.
        if (saveAs || string.IsNullOrWhiteSpace(path))
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = saveAs ? "Save project as" : "Save project",
                Filter = "BRIDADEX projects (*.geoproj)|*.geoproj",
                DefaultExt = ".geoproj",
                AddExtension = true,
                FileName = ProjectStore.GetDefaultProjectFileName(viewModel.ProjectName, "Survey"),
                OverwritePrompt = true,
                InitialDirectory = path is { Length: > 0 } ? Path.GetDirectoryName(path) : null,
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        // The view model returns an error message on failure and null on success.
        var error = viewModel.SaveProject(path);
        if (error is not null)
        {
            MessageBox.Show(this, "That project could not be saved.\n\n" + error, "Save project",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        recentProjects.Add(path);
        // The recovery copies for the old path and, after a Save As, the new path are both
        // cleared. For example, saving A as B clears both A's and B's recovery files.
        ClearSavedRecovery(previous);
        if (previous != path) ClearSavedRecovery(path);
        RefreshRecentProjects();
        RecordOnHub();
        // The cloud push starts only after the save has succeeded.
        SyncAfterSave();
        return true;
    }

    /// <summary>
    /// True means the caller may go on: nothing is unsaved, the confirmation setting is off, the
    /// surveyor chose No, or the save succeeded.
    /// </summary>
    private bool ConfirmDiscardingChanges()
    {
        FlushPlanWindows();
        // With ConfirmDiscardChanges off, unsaved changes are dropped without a prompt.
        if (!viewModel.IsDirty || !UserSettings.Load(paths.Settings).ConfirmDiscardChanges) return true;
        // Yes saves and continues only if the save worked; No continues without saving; Cancel or
        // closing the box stops the caller.
        return MessageBox.Show(this, "This survey has changes that have not been saved.\n\nSave them before continuing?",
                "BRIDADEX", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => SaveProject(false),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    /// <summary>
    /// The submenu is rebuilt from scratch each time, so removed entries disappear.
    /// </summary>
    private void RefreshRecentProjects()
    {
        RecentProjectsMenu.Items.Clear();
        if (recentProjects.Entries.Count == 0)
        {
            // A disabled placeholder keeps the submenu from appearing empty.
            RecentProjectsMenu.Items.Add(new MenuItem { Header = "No recent projects", IsEnabled = false });
            return;
        }
        foreach (var path in recentProjects.Entries)
        {
            // The header shows the file name, while the tooltip and Tag keep the full path.
            var item = new MenuItem { Header = Path.GetFileNameWithoutExtension(path), ToolTip = path, Tag = path };
            item.Click += OnRecentProjectClicked;
            RecentProjectsMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Closing is cancelled if the surveyor backs out of the unsaved-changes prompt.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnClosing(e);
        if (!ConfirmDiscardingChanges())
        {
            e.Cancel = true;
            return;
        }
        // From here a running snapshot will not be promoted, and the timer stops. Ending recovery
        // marks this as a clean shutdown, so no recovery is offered at the next start.
        closingRecovery = true;
        autosave?.Stop();
        recovery?.End();
    }

    private void OnControlPointRequested(object? sender, Coordinate position) => AddControlPoint(position);

    private void OnAddControlPointClicked(object sender, RoutedEventArgs e) => AddControlPoint(viewModel.Workspace.Camera.Centre);

    /// <summary>
    /// Opens the control-point dialog at a position, which is the canvas click or the view centre.
    /// </summary>
    private void AddControlPoint(Coordinate position)
    {
        if (!AppLicense.Require(LicensedFeature.ControlTools, this)) return;
        // The dialog is given the next free control id and a check that refuses identifiers the
        // project already has.
        var window = new ControlPointWindow(new ControlPointViewModel(position, viewModel.CoordinateSystem,
            viewModel.NextControlId(), id => viewModel.Control.Contains(id))) { Owner = this };
        if (window.ShowDialog() == true && window.Result is { } point)
        {
            // A new point still goes through the CRS check; a cancelled CRS decision adds nothing.
            var checkedStations = ResolveControlCrs([point]);
            if (checkedStations is null) return;
            viewModel.AddControl(checkedStations);
        }
        Canvas?.Focus();
    }

    /// <summary>
    /// Imports a coordinate file as control stations rather than as survey points.
    /// </summary>
    private void OnImportControlClicked(object sender, RoutedEventArgs e)
    {
        if (!AppLicense.Require(LicensedFeature.ControlTools, this)) return;
        // The wizard is preset to the project CRS, with no boundary connection and no leg notes.
        var wizard = new ImportWizardViewModel
        {
            CoordinateSystem = viewModel.CoordinateSystem,
            ConnectInFileOrder = false,
            AnnotateLegs = false,
        };
        // A cancelled wizard or an empty file returns focus to the canvas and adds nothing.
        if (new ImportWizardWindow(wizard) { Owner = this }.ShowDialog() != true || wizard.Points.Count == 0)
        {
            Canvas?.Focus();
            return;
        }
        var imported = new List<ControlPoint>();
        var skipped = new List<string>();
        foreach (var point in wizard.Points)
        {
            // Identifiers the project already has are skipped, not overwritten, and listed
            // afterwards.
            if (viewModel.Control.Contains(point.Id)) skipped.Add(point.Id);
            else imported.Add(ControlPoint.Create(point.Id, point.Position, wizard.CoordinateSystem) with { Source = "Imported" });
        }
        if (skipped.Count > 0)
            MessageBox.Show(this, $"{skipped.Count} station(s) were left out because the project already has " +
                $"control points with those identifiers: {string.Join(", ", skipped)}.",
                "Import control points", MessageBoxButton.OK, MessageBoxImage.Information);
        // Only stations that pass the CRS decision are added; cancelling it drops the whole
        // import.
        if (imported.Count > 0 && ResolveControlCrs(imported) is { } checkedStations)
            viewModel.AddControl(checkedStations);
        Canvas?.Focus();
    }

    /// <summary>Check the stations' CRS against the project's and let the surveyor keep or transform them; null when cancelled.</summary>
    private List<ControlPoint>? ResolveControlCrs(IReadOnlyList<ControlPoint> stations)
    {
        // Stations are compared against the project CRS; with no mismatch they are returned as
        // they are.
        var report = ControlCrsCheck.Check(stations, viewModel.CoordinateSystem);
        if (!report.HasMismatch) return stations.ToList();
        var window = new ControlCrsWindow(report) { Owner = this };
        // Null means cancel, so every caller adds nothing.
        if (window.ShowDialog() != true || window.Decision == ControlCrsDecision.Cancel) return null;
        if (window.Decision == ControlCrsDecision.KeepAsWritten) return stations.ToList();
        // Transformed stations are keyed by identifier, compared ordinally.
        var transformed = new Dictionary<string, ControlPoint>(StringComparer.Ordinal);
        foreach (var group in report.Groups)
        {
            foreach (var station in ProjectCrsTransformer.TransformControl(group.Plan, group.Stations))
                transformed[station.Id] = station;
            // Each group's transformation is recorded in the project, naming the stations it
            // moved.
            viewModel.RecordCrsTransformation(CrsTransformationRecord.From(group.Plan,
                "Control " + string.Join(", ", group.Stations.Select(st => st.Id)), DateTimeOffset.Now));
        }
        // The original order is kept, with each transformed station replacing its original and
        // untransformed ones left unchanged.
        return stations.Select(st => transformed.TryGetValue(st.Id, out var moved) ? moved : st).ToList();
    }

    private void OnCoordinateSystemClicked(object sender, RoutedEventArgs e) => ChangeProjectCrs();

    /// <summary>
    /// Enter submits the command line; Escape cancels it and hands focus back to the canvas.
    /// </summary>
    private void OnCommandKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            viewModel.SubmitCommandLine();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            viewModel.CancelCommandLine();
            Canvas?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>Typing anywhere in the workspace goes to the command line.</summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        // Printable text typed while focus is not in a text or combo box, and the Hub is hidden,
        // is redirected to the command box.
        ArgumentNullException.ThrowIfNull(e);
        if (Keyboard.FocusedElement is not (TextBox or ComboBox)
            && !string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0])
            && Hub.Visibility != Visibility.Visible)
        {
            CommandBox.Focus();
            // The character is appended and the caret moved to the end, so further typing
            // continues the command.
            CommandBox.Text += e.Text;
            CommandBox.CaretIndex = CommandBox.Text.Length;
            e.Handled = true;
            return;
        }
        base.OnPreviewTextInput(e);
    }

    /// <summary>
    /// Plan reading is gated by the OCR licence; an open reader window is activated rather than
    /// duplicated.
    /// </summary>
    private void OnImportSurveyPlanClicked(object sender, RoutedEventArgs e)
    {
        if (!AppLicense.Require(LicensedFeature.OcrImport, this)) return;
        if (planImportWindow is { IsLoaded: true } existing)
        {
            existing.Activate();
            return;
        }
        // The reader window is modeless; whatever it accepted is applied when it closes.
        var window = new PlanImportWindow(new PlanImportViewModel(new WindowsOcrEngine())) { Owner = this };
        // Closing clears the field first, then plots only when the window produced an accepted
        // result.
        window.Closed += (_, _) =>
        {
            planImportWindow = null;
            if (window.Result is { } accepted) ApplySurveyPlanImport(accepted);
        };
        planImportWindow = window;
        window.Show();
    }

    /// <summary>Plot the corners and title values read from a survey plan after the surveyor confirms them.</summary>
    private void ApplySurveyPlanImport(AcceptedImport accepted)
    {
        // Multi-parcel projects refuse the whole import, including the title values.
        if (!CanReplaceSurvey()) return;
        int plotted = 0;
        int count = accepted.Points.Count;
        // One or two corners cannot make a parcel, so nothing is plotted, though the title values
        // further down are still applied. With no corners, only the title values are applied.
        if (count > 0 && count < 3)
        {
            MessageBox.Show(this, $"Only {count} corner(s) were accepted. A parcel needs at least three, so nothing was plotted. "
                + "Go back to Import Survey Plan and check the values (Mark all as checked) or correct the ones that were misread.",
                "Import Survey Plan", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (count >= 3)
        {
            var crs = accepted.CoordinateSystem ?? string.Empty;
            // Plotting needs a confirmed document CRS; without one the method returns before any
            // title values are applied.
            if (string.IsNullOrWhiteSpace(crs))
            {
                MessageBox.Show(this, "Select and confirm the document CRS in Import Survey Plan before plotting.", "Document CRS required");
                return;
            }
            var crsNote = "The confirmed document CRS is " + crs + ". Coordinates are preserved without transformation.";
            var connect = true;
            var closureNote = string.Empty;
            // Only an explicit false counts as not closing; a null result is plotted as a closed
            // boundary.
            if (accepted.TraverseCloses == false)
            {
                connect = false;
                closureNote = Environment.NewLine + Environment.NewLine + FormattableString.Invariant(
                    $"The bearings and distances do NOT close: the last point is {accepted.ClosingErrorMetres:F3} m from the start. BRIDADEX will not force the parcel shut, so the corners are plotted as separate points; correct the misread value and import again to get a boundary.");
            }
            var gap = Environment.NewLine + Environment.NewLine;
            // The warning about replacing existing work is added only when the drawing already has
            // entities.
            var replaceNote = viewModel.Workspace.Drawing.Entities.Count > 0
                ? gap + "This replaces the current survey points and drawing objects in this project. Save your current project first if you need to keep this drawing."
                : string.Empty;
            // The total counts the main parcel and every additional parcel. For example, 4 corners
            // plus extra parcels of 5 and 3 gives "12 corners in 3 separate parcel(s)".
            if (MessageBox.Show(this,
                    $"{count + accepted.AdditionalParcels.Sum(p => p.Points.Count)} corners in {1 + accepted.AdditionalParcels.Count} separate parcel(s) will be plotted.{gap}{crsNote}{closureNote}{replaceNote}{gap}Continue?",
                    "Import Survey Plan", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            // The first parcel replaces the survey in the document CRS, without transformation.
            viewModel.ApplyImport(accepted.Points, crs, connect, true, new ValidationReport(Array.Empty<ValidationIssue>()), "Imported plan");
            plotted = count;
            foreach (var parcel in accepted.AdditionalParcels)
            {
                // Additional parcels are appended; a parcel with no CRS gets an empty string, and
                // one with an unknown closure is connected.
                viewModel.AppendReviewedParcel(parcel.Points, parcel.CoordinateSystem ?? string.Empty, parcel.TraverseCloses != false);
                plotted += parcel.Points.Count;
            }
            ShowWorkspace();
            // Zooming is deferred until layout, so the view frames the newly plotted points.
            Dispatcher.BeginInvoke(new Action(viewModel.Workspace.ZoomExtent), DispatcherPriority.Loaded);
        }
        if (accepted.Fields.Count > 0)
        {
            var settings = viewModel.PlanSettings ?? new PlanSettings();
            // A title value read from the plan replaces the current setting; keys it did not read
            // keep their existing values.
            string? Field(string key, string? current) => accepted.Fields.TryGetValue(key, out var value) ? value : current;
            viewModel.PlanSettings = settings with
            {
                Owner = Field("Owner", settings.Owner),
                PlanNumber = Field("PlanNumber", settings.PlanNumber),
                Location = Field("Location", settings.Location),
                Street = Field("Street", settings.Street),
                LocalGovernment = Field("LocalGovernment", settings.LocalGovernment),
                State = Field("State", settings.State),
                Scale = Field("Scale", settings.Scale),
            };
        }
        viewModel.StatusMessage = $"Imported from the plan: {plotted} corners plotted and {accepted.Fields.Count} title values. Check them against the plan before using them.";
    }

    /// <summary>
    /// Opens one modeless conversion window, activating it if it is already loaded.
    /// </summary>
    private void OnCoordinateConversionClicked(object sender, RoutedEventArgs e)
    {
        if (conversionWindow is { IsLoaded: true } existing)
        {
            existing.Activate();
            return;
        }
        conversionWindow = new CoordinateConversionWindow { Owner = this };
        conversionWindow.Show();
    }

    /// <summary>
    /// Same single-window handling as the coordinate conversion window.
    /// </summary>
    private void OnNnoConversionClicked(object sender, RoutedEventArgs e)
    {
        if (nnoWindow is { IsLoaded: true } existing)
        {
            existing.Activate();
            return;
        }
        nnoWindow = new NnoConversionWindow { Owner = this };
        nnoWindow.Show();
    }

    /// <summary>
    /// In a multi-parcel project the surveyor first picks the parcel the mapping plan is for.
    /// </summary>
    private void OnControlSurveyClicked(object sender, RoutedEventArgs e)
    {
        if (AppLicense.Require(LicensedFeature.ControlSurvey, this)
            && SelectWorkingParcel("Which parcel do you want to create the Control Mapping Plan for?"))
            OpenWorkingControlSurvey();
    }

    /// <summary>Open the control mapping session, or the control database when the known stations are not usable yet.</summary>
    private void OpenWorkingControlSurvey()
    {
        // Gated again because this is also reached from the database and route paths.
        if (!AppLicense.Require(LicensedFeature.ControlSurvey, this)) return;
        if (viewModel.SurveyPoints.Count == 0)
        {
            MessageBox.Show(this, "Import or enter the parcel first; the control survey ties into it.",
                "Control Mapping Plan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Checks that the selected known stations exist in project control and are usable.
        var (ok, why) = ControlSelectionCheck.Check(viewModel.ControlSurvey?.KnownStations, id => viewModel.Control.Contains(id));
        // An invalid selection blocks only a new session; an already open session is simply
        // brought forward.
        if (!ok && controlMappingWindow is not { IsLoaded: true })
        {
            if (ControlDatabaseViewModel.Database is null)
            {
                MessageBox.Show(this, why, "Control Survey", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // With a database available, the reason goes to the status bar and the database opens
            // with guidance instead of an error box.
            viewModel.StatusMessage = why + " The Control Database has opened with a recommendation.";
            OpenControlDatabase(why);
            return;
        }
        if (controlMappingWindow is { IsLoaded: true } existing)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            existing.Focus();
            return;
        }
        // The session works on the project's control, survey points, CRS and precision, starting
        // from the saved selection and plan settings.
        var model = new ControlSurveyViewModel(viewModel.Control, viewModel.SurveyPoints, viewModel.CoordinateSystem,
            precision, viewModel.ControlSurvey, viewModel.PlanSettings);
        // The window can ask the shell to add or import control without leaving the session.
        var window = new ControlSurveyWindow(model,
            () => AddControlPoint(viewModel.Workspace.Camera.Centre),
            () => OnImportControlClicked(this, new RoutedEventArgs()),
            viewModel.ProjectName) { Owner = this };
        // Closing writes the session's settings back into the project and clears both fields.
        window.Closed += (_, _) =>
        {
            viewModel.ControlSurvey = model.ToSettings();
            controlMappingWindow = null;
            controlMappingModel = null;
        };
        // Window and model are stored together; FlushPlanWindows needs both to copy live edits.
        controlMappingWindow = window;
        controlMappingModel = model;
        window.Show();
        Canvas?.Focus();
    }

    private void OnCoordinateSystemStatusClicked(object sender, MouseButtonEventArgs e) => ChangeProjectCrs();

    private void OnApplyPegCoordinatesClicked(object sender, RoutedEventArgs e)
    {
        viewModel.ApplyPegCoordinates();
        Canvas?.Focus();
    }

    /// <summary>Edit the control traverse route; the button's tag names the edit.</summary>
    private void OnRouteEditClicked(object sender, RoutedEventArgs e)
    {
        // The sender's Tag names the edit; untagged senders or unknown tags only refocus the
        // canvas.
        switch ((sender as FrameworkElement)?.Tag as string)
        {
            case "before": viewModel.InsertPeg(false); break;
            case "after": viewModel.InsertPeg(true); break;
            case "delete": viewModel.DeletePeg(); break;
            // Up moves the selected peg one place earlier and down one place later.
            case "up": viewModel.ReorderPeg(-1); break;
            case "down": viewModel.ReorderPeg(1); break;
            case "rename": viewModel.RenamePeg(); break;
            case "add-in": viewModel.AddPeg(RouteLeg.Inbound); break;
            case "add-out": viewModel.AddPeg(RouteLeg.Outbound); break;
            case "reset":
                // Reset asks first, since it throws away manual route changes.
                if (MessageBox.Show(this, "Reset the control traverse to the generated route? Your manual changes to the NL pegs will be discarded (Undo can bring them back).",
                        "Reset route", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    viewModel.ResetRouteToGenerated();
                break;
            case "regenerate":
                // Regenerating asks first only when the route was edited by hand; a generated
                // route is replaced without asking.
                bool edited = viewModel.ControlOverlay.Route is { } route && route.State == RouteState.ManuallyEdited;
                if (!edited || MessageBox.Show(this, "The route has been edited by hand. Replace it with a newly generated route? (Undo can bring it back.)",
                        "Regenerate route", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    viewModel.RegenerateRoute();
                break;
        }
        Canvas?.Focus();
    }

    /// <summary>
    /// Opens the CRS catalogue for browsing only; its result is not read.
    /// </summary>
    private void BrowseCrs() => new CrsPickerWindow("Not set", false, true) { Owner = this }.ShowDialog();

    /// <summary>Change the project's CRS: relabel when there is nothing to move, otherwise offer to transform.</summary>
    private void ChangeProjectCrs()
    {
        // Multi-parcel projects only show their CRS here.
        if (viewModel.HasMultipleParcels)
        {
            MessageBox.Show(this, "Project CRS: " + viewModel.CoordinateSystem + "\n\nCRS changes for multi-parcel projects are not supported.",
                "Coordinate Reference System");
            return;
        }
        var picker = new CrsPickerWindow(viewModel.CoordinateSystem, true) { Owner = this };
        if (picker.ShowDialog() != true || picker.Result is not { } chosen)
        {
            Canvas?.Focus();
            return;
        }
        var current = viewModel.CoordinateSystem;
        // Choosing a CRS the registry considers the same as the current one changes nothing.
        if (CrsRegistry.Default.AreSame(current, chosen.Name))
        {
            Canvas?.Focus();
            return;
        }
        // The current CRS counts as unset only when the registry does not know it and its text is
        // "Not set".
        bool notSet = CrsRegistry.Default.Find(current) is null && current.Trim().Equals("Not set", StringComparison.OrdinalIgnoreCase);
        // With no coordinates, or no previous CRS, the new name is simply applied as a label.
        if (!viewModel.HasCoordinates || notSet)
        {
            viewModel.RelabelCoordinateSystem(chosen.Name);
            Canvas?.Focus();
            return;
        }
        // Otherwise the change window shows the transformation plan against the project's
        // coordinates.
        var plan = CrsRegistry.Default.Plan(current, chosen.Name);
        var change = new CrsChangeWindow(plan, viewModel.ProjectCoordinates(), 3) { Owner = this };
        if (change.ShowDialog() == true)
        {
            if (change.Transform)
            {
                // The wait cursor is reset in finally, so it does not stick if the transformation
                // throws.
                Mouse.OverrideCursor = Cursors.Wait;
                try { viewModel.TransformProject(plan); }
                finally { Mouse.OverrideCursor = null; }
            }
            else viewModel.RelabelCoordinateSystem(chosen.Name);
        }
        Canvas?.Focus();
    }

    /// <summary>
    /// Tying control to survey points needs at least one control station.
    /// </summary>
    private void OnConnectControlClicked(object sender, RoutedEventArgs e)
    {
        if (!AppLicense.Require(LicensedFeature.ControlTools, this)) return;
        if (viewModel.Control.IsEmpty)
        {
            MessageBox.Show(this, "There is no control to connect.\n\nAdd or import control points first.",
                "Connect control", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var connections = new ControlConnectionsViewModel(viewModel.Control, viewModel.SurveyPoints, precision);
        if (new ControlConnectionsWindow(connections) { Owner = this }.ShowDialog() == true)
            viewModel.ApplyControlConnections(connections.TiesToAdd(), connections.TiesToRemove());
        Canvas?.Focus();
    }

    /// <summary>
    /// Builds a plain-text schedule of the project's control from its plan content.
    /// </summary>
    private void OnControlScheduleClicked(object sender, RoutedEventArgs e)
    {
        if (!AppLicense.Require(LicensedFeature.ControlTools, this)) return;
        if (viewModel.Control.IsEmpty)
        {
            MessageBox.Show(this, "There is no control in this project yet.", "Control schedule",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var content = PlanControlContent.Create(viewModel.Control, viewModel.SurveyPoints, precision);
        var schedule = new StringBuilder();
        // Columns are fixed widths: ID left-aligned in 9, easting 15, northing 16 and elevation
        // 11, right-aligned and separated by single spaces.
        schedule.AppendLine("ID        EASTING          NORTHING         ELEVATION");
        schedule.AppendLine(new string('-', 56));
        foreach (var row in content.Schedule)
            schedule.AppendLine(CultureInfo.CurrentCulture, $"{row.Id,-9} {row.Easting,15} {row.Northing,16} {row.Elevation,11}");
        MessageBox.Show(this, schedule.ToString(), "Control schedule", MessageBoxButton.OK);
    }

    private void OnNormalSurveyPlanClicked(object sender, RoutedEventArgs e) => GenerateSurveyPlan();

    private void OnGenerateSurveyPlanClicked(object sender, RoutedEventArgs e) => GenerateSurveyPlan();

    /// <summary>Open the normal survey plan for the working parcel, keeping its title settings in the project.</summary>
    private void GenerateSurveyPlan()
    {
        // In a multi-parcel project the parcel is chosen before the empty check, so the check
        // applies to the chosen parcel.
        if (!AppLicense.Require(LicensedFeature.SurveyPlan, this)) return;
        if (!SelectWorkingParcel("Select Parcel for Normal Survey Plan")) return;
        if (viewModel.SurveyPoints.Count == 0)
        {
            MessageBox.Show(this, "There is no survey to draw a plan from.\n\nImport coordinates first.",
                "Normal Survey Plan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // An open plan window is restored and focused rather than rebuilt, so unsaved edits in it
        // are kept.
        if (normalPlanWindow is { IsLoaded: true } existing)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            existing.Focus();
            return;
        }
        // The plan model starts from the project's survey points, precision, CRS and control, with
        // location cleared.
        var plan = new SurveyPlanViewModel(viewModel.SurveyPoints, precision, viewModel.CoordinateSystem, viewModel.Control)
        {
            Location = string.Empty,
            ProjectName = viewModel.ProjectName ?? string.Empty,
        };
        // Saved plan settings are applied when the project has them; otherwise the library's
        // default sheet template is chosen.
        if (viewModel.PlanSettings is { } settings) plan.Apply(settings);
        else plan.SelectSheetTemplate(SurveyPlanViewModel.TemplateLibrary?.DefaultId);
        plan.PlanMode = SurveyPlanMode.Normal;
        var window = new NormalSurveyPlanWindow(plan) { Owner = this };
        // Closing writes the plan's settings back and clears both fields.
        window.Closed += (_, _) =>
        {
            viewModel.PlanSettings = plan.ToSettings();
            normalPlanWindow = null;
            normalPlanModel = null;
        };
        normalPlanWindow = window;
        normalPlanModel = plan;
        // The listed title and sheet properties are copied into the project as they change, so
        // code that reads PlanSettings directly, such as the control database's state, sees
        // current values.
        plan.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName is "Client" or "Street" or "ProjectName" or "Location" or "Surveyor" or "Town"
                or "LocalGovernment" or "State" or "Registration" or "SurveyFirm" or "SelectedPaperName"
                or "SelectedOrientation" or "SelectedScale" or "SelectedSheetTemplate")
                viewModel.PlanSettings = plan.ToSettings();
        };
        window.Show();
        Canvas?.Focus();
    }

    private void OnExitClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Without a template library, nothing opens.
    /// </summary>
    private void OnTemplateManagerClicked(object sender, RoutedEventArgs e)
    {
        if (SurveyPlanViewModel.TemplateLibrary is { } library)
            new TemplateManagerWindow(library) { Owner = this }.ShowDialog();
        Canvas?.Focus();
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        new SettingsWindow(viewModel.Themes) { Owner = this }.ShowDialog();
        // Basemap settings may have changed in the dialog, so they are reloaded after it closes.
        viewModel.ReloadBasemapSettings();
        Canvas?.Focus();
    }

    private void OnPanelToggleClicked(object sender, RoutedEventArgs e) => ApplyPanels();

    /// <summary>
    /// Full-screen mode hides both panels whatever their toggles say.
    /// </summary>
    private void ApplyPanels()
    {
        bool left = LeftPanelToggle.IsChecked == true && !fullScreen;
        bool right = RightPanelToggle.IsChecked == true && !fullScreen;
        // A width is remembered only while it is non-zero, so collapsing a panel does not
        // overwrite the width it is reopened at.
        if (LeftColumn.Width.Value > 0) leftWidth = LeftColumn.Width;
        if (RightColumn.Width.Value > 0) rightWidth = RightColumn.Width;
        // A visible panel has a minimum width of 200 on the left and 220 on the right; a hidden
        // one has none.
        LeftColumn.MinWidth = left ? 200 : 0;
        LeftColumn.Width = left ? leftWidth : new GridLength(0);
        LeftPanel.Visibility = LeftSplitter.Visibility = left ? Visibility.Visible : Visibility.Collapsed;
        RightColumn.MinWidth = right ? 220 : 0;
        RightColumn.Width = right ? rightWidth : new GridLength(0);
        RightPanel.Visibility = RightSplitter.Visibility = right ? Visibility.Visible : Visibility.Collapsed;
        // The size limits are reapplied after the visibility change.
        ApplyPanelWidthLimits();
    }

    /// <summary>Keep the side panels from squeezing the canvas when the window narrows.</summary>
    private void ApplyPanelWidthLimits()
    {
        // Each panel may take at most half of what remains after 20 for the splitters and 160 for
        // the canvas, and never less than 120. For example, a width of 1000 gives (980 - 160) / 2
        // = 410, while 300 gives 60, raised to 120.
        double available = Math.Max(0, ActualWidth - 20);
        double limit = Math.Max(120, (available - 160) / 2);
        LeftColumn.MaxWidth = RightColumn.MaxWidth = limit;
        // Minimum widths are capped at the maximum, so on a narrow window both equal the limit.
        LeftColumn.MinWidth = LeftPanel.Visibility == Visibility.Visible ? Math.Min(200, limit) : 0;
        RightColumn.MinWidth = RightPanel.Visibility == Visibility.Visible ? Math.Min(220, limit) : 0;
    }

    private void OnFullScreenClicked(object sender, RoutedEventArgs e) => ToggleFullScreen();

    /// <summary>
    /// Remembers the window state before maximising and restores it on exit.
    /// </summary>
    private void ToggleFullScreen()
    {
        fullScreen = !fullScreen;
        if (fullScreen)
        {
            stateBeforeFullScreen = WindowState;
            WindowState = WindowState.Maximized;
        }
        else WindowState = stateBeforeFullScreen;
        var chrome = fullScreen ? Visibility.Collapsed : Visibility.Visible;
        // Toolbar and status bar are hidden together in full screen.
        ToolBarArea.Visibility = StatusBarArea.Visibility = chrome;
        ApplyPanels();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // F11 toggles full screen at any time; Escape only leaves it.
        if (e.Key == Key.F11 || (fullScreen && e.Key == Key.Escape))
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        // Escape cancels a plot in progress before anything else sees the key.
        if (e.Key == Key.Escape && viewModel.IsPlotting)
        {
            viewModel.CancelCommandLine();
            e.Handled = true;
            return;
        }
        // Ctrl+1 toggles the left panel and Ctrl+2 the right one.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key is Key.D1 or Key.D2)
        {
            var toggle = e.Key == Key.D1 ? LeftPanelToggle : RightPanelToggle;
            toggle.IsChecked = toggle.IsChecked != true;
            ApplyPanels();
            e.Handled = true;
            return;
        }
        // Base handling runs only for keys not taken above.
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Posted through the dispatcher because licence changes may arrive from other code. A valid
    /// licence shows any expiry warning in place of "Licensed".
    /// </summary>
    private void ShowLicenseStatus(LicenseState state) =>
        Dispatcher.BeginInvoke(() => LicenseStatus.Text = state.Status switch
        {
            DalveDex.Licensing.LicenseStatus.Valid => AppLicense.Service.ExpiryWarning ?? "Licensed",
            DalveDex.Licensing.LicenseStatus.TimeTampered => "Licensed (verify online)",
            DalveDex.Licensing.LicenseStatus.ExpiredGracePeriod => "License expired (grace)",
            DalveDex.Licensing.LicenseStatus.Unlicensed => "Not activated",
            _ => "License: " + state.Status,
        });

    /// <summary>
    /// The status-bar link and the menu item open the same modal licence window.
    /// </summary>
    private void OnLicenseStatusClicked(object sender, MouseButtonEventArgs e) => new LicenseWindow { Owner = this }.ShowDialog();

    private void OnLicenseClicked(object sender, RoutedEventArgs e) => new LicenseWindow { Owner = this }.ShowDialog();

    private void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
    {
        // Private testing builds never open the update window.
        if (BuildChannel.IsPrivate)
        {
            MessageBox.Show(this, "Updates are disabled in this private testing build.", "BRIDADEX private testing",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new UpdateWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Report a failed last update, then look for a new version without holding up the start.</summary>
    private void CheckForUpdatesInBackground()
    {
        // Private builds skip both the failed-update notice and the background check.
        if (BuildChannel.IsPrivate) return;
        // This service is only used to read and consume the last installer result; it is disposed
        // straight away.
        using (var probe = new UpdateService())
        {
            var failed = probe.TakeLastUpdateResult();
            // The warning is shown only when the last update failed, and it is posted so it
            // appears after startup.
            if (failed is not null && !failed.Succeeded)
                Dispatcher.BeginInvoke(() => MessageBox.Show(this,
                    $"The last BRIDADEX update could not be installed (installer code {failed.ExitCode}). BRIDADEX opened the version you already had; your projects and settings are untouched.\n\nYou can try again from Help > Check for Updates, or download the installer from downloads.example. The installer's log is in:\n{probe.DownloadDirectory}",
                    "BRIDADEX update", MessageBoxButton.OK, MessageBoxImage.Warning));
        }
        if (!UserSettings.Load(AppPaths.CreateDefault().Settings).CheckForUpdatesAutomatically) return;
        // Checked once per session, and not after the surveyor dismissed the prompt.
        if (UpdateSessionState.IsDismissedThisSession || UpdateSessionState.HasPromptedThisSession) return;
        // Marked before the check starts, so a second call cannot begin another check.
        UpdateSessionState.MarkPromptedThisSession();
        // Runs off the UI thread after a short delay, so the check does not hold up startup.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500).ConfigureAwait(false);
                using var updater = new UpdateService();
                var result = await updater.CheckForUpdatesAsync(ProductInfo.Version).ConfigureAwait(false);
                if (result.Status == UpdateStatus.UpdateAvailable && result.Manifest is not null)
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The notice is appended to the licence text in the status bar.
                        LicenseStatus.Text += "  ·  Update " + result.LatestVersion + " Available";
                        // The prompt opens only if it has not been dismissed meanwhile and the
                        // window is visible.
                        if (!UpdateSessionState.IsDismissedThisSession && IsVisible)
                            new UpdatePromptDialog(result.Manifest, ProductInfo.Version, updater) { Owner = this }.ShowDialog();
                    });
            }
            catch
            {
                // A background check that fails stays silent.
            }
        });
    }

    private void OnAboutClicked(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, ProductInfo.AboutText, "About BRIDADEX", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Parcel Manager works on live data: the lambda reads the project's parcels each time the list
    /// refreshes.
    /// </summary>
    private void OnManageParcelsClicked(object sender, RoutedEventArgs e)
    {
        var manager = new ProjectParcelWindow("Parcel Manager", () => viewModel.ProjectParcels,
            viewModel.ProjectParcelVisible, manage: true) { Owner = this };
        manager.RenameRequested += (parcel, name) => viewModel.RenameProjectParcel(parcel.Id, name);
        manager.VisibilityRequested += viewModel.SetProjectParcelVisibility;
        manager.RemoveRequested += parcel => viewModel.RemoveProjectParcel(parcel.Id);
        // Add errors are shown over the manager, which stays open; a successful add refreshes its
        // list.
        manager.AddRequested += source =>
        {
            try { AddParcelFrom(source, manager); manager.Refresh(); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or ProjectFormatException)
            { MessageBox.Show(manager, exception.Message, "Add parcel", MessageBoxButton.OK, MessageBoxImage.Information); }
        };
        // Choosing a parcel in the manager makes it the working parcel and shows the workspace.
        if (manager.ShowDialog() == true && manager.Chosen is { } id)
        {
            ActivateParcel(id);
            ShowWorkspace();
        }
    }

    private void AddParcelFrom(string source, Window owner)
    {
        // Extra parcels can only be added once the first one has at least three points.
        if (viewModel.SurveyPoints.Count < 3)
            throw new InvalidOperationException("Import the first survey parcel into the project before adding another one.");
        // The source key picks the dialog; a cancelled dialog returns without adding anything.
        switch (source)
        {
            case "text":
                var text = new CoordinateTextViewModel(viewModel.CoordinateSystem);
                var pasteWindow = new CoordinateTextWindow(text) { Owner = owner };
                if (pasteWindow.ShowDialog() != true) return;
                // Both coordinate sources must be connected as a closed boundary to count as a
                // parcel.
                if (!text.ConnectBoundary) throw new InvalidOperationException("Choose to connect the points into a closed boundary.");
                viewModel.AddProjectParcel(pasteWindow.SourceName, text.CoordinateSystem, text.Points);
                break;
            case "csv":
                var wizard = new ImportWizardViewModel();
                if (new ImportWizardWindow(wizard) { Owner = owner }.ShowDialog() != true) return;
                if (!wizard.ConnectInFileOrder) throw new InvalidOperationException("Choose to connect the points into a closed boundary.");
                viewModel.AddProjectParcel(Path.GetFileNameWithoutExtension(wizard.FilePath ?? "Parcel"),
                    wizard.CoordinateSystem, wizard.Points);
                break;
            case "cad":
            {
                if (!AppLicense.Require(LicensedFeature.CadImport, owner)) return;
                // A parcel is one boundary picked out of the drawing and drawn on the
                // survey plan on its own; the rest of the drawing stays behind as a base.
                var candidates = new List<ParcelChoice>();
                // Closed boundaries from the current drawing become choices carrying area,
                // perimeter, layer and the project CRS.
                candidates.AddRange(viewModel.DetectParcelCandidates().Select(candidate => new ParcelChoice(candidate.Name,
                    candidate.LayerName, candidate.Points, candidate.Area.SquareMetres,
                    candidate.Perimeter.Metres, viewModel.CoordinateSystem, "Current drawing")));
                IReadOnlyList<ParcelChoice> choices = candidates;
                if (choices.Count == 0)
                    throw new InvalidOperationException("No closed CAD boundaries were found in the current drawing.");
                // Only one boundary can be picked at a time.
                var picker = new ParcelPickerWindow("Current drawing", choices, multiple: false) { Owner = owner };
                if (picker.ShowDialog() != true) return;
                foreach (var selected in picker.Chosen)
                    viewModel.AddProjectParcel(selected.Name, selected.CoordinateSystem, selected.Points);
                break;
            }
            case "project":
            {
                var open = new Microsoft.Win32.OpenFileDialog { Filter = "BRIDADEX projects (*.geoproj)|*.geoproj", CheckFileExists = true };
                if (open.ShowDialog(owner) != true) return;
                // The other project is loaded read-only; only its parcels are copied.
                var project = ProjectStore.LoadReadOnly(open.FileName);
                var catalog = project.Metadata.Parcels;
                // The file's active parcel is built from its main points and plan settings, with
                // Guid.Empty as its id when the file has no catalogue.
                var parcel = new ProjectParcel(catalog?.ActiveId ?? Guid.Empty, catalog?.ActiveName ?? project.Metadata.Name,
                    project.Metadata.CoordinateSystem, null, project.Points, project.Metadata.PlanSettings);
                var existing = catalog?.Others ?? Array.Empty<ProjectParcel>();
                IReadOnlyList<ProjectParcel> choices = new[] { parcel }.Concat(existing).ToArray();
                var picker = new ProjectParcelWindow("Select parcel to import", () => choices,
                    _ => true, manage: false) { Owner = owner };
                // The chosen id is matched back to the list, and the parcel is added with its own
                // CRS, points and plan.
                if (picker.ShowDialog() == true
                    && choices.FirstOrDefault(p => p.Id == picker.Chosen) is { } chosen)
                    viewModel.AddProjectParcel(chosen.Name, chosen.Crs, chosen.Points, chosen.Plan);
                break;
            }
        }
    }

    /// <summary>
    /// Returns true when the surveyor may go on; projects with a single parcel never show the
    /// picker.
    /// </summary>
    private bool SelectWorkingParcel(string title)
    {
        if (!viewModel.HasMultipleParcels) return true;
        var picker = new ProjectParcelWindow(title, () => viewModel.ProjectParcels, viewModel.ProjectParcelVisible,
            manage: false) { Owner = this };
        if (picker.ShowDialog() != true || picker.Chosen is not { } id) return false;
        ActivateParcel(id);
        return true;
    }

    private void ActivateParcel(Guid id)
    {
        // The catalogue sorts the plotted parcel first; choosing another one reloads the
        // review surface, so open minor workflows must not keep saving the old snapshot.
        var parcels = viewModel.ProjectParcels;
        // Nothing happens when there are no parcels or the chosen one is already first, which is
        // the plotted parcel.
        if (parcels.Count == 0 || parcels[0].Id == id) return;
        CloseChildPlanWindows();
        controlDatabaseWindow?.Close();
        viewModel.ActivateProjectParcel(id);
    }

    /// <summary>
    /// True for single-parcel projects; otherwise the surveyor is pointed to Parcel Manager.
    /// </summary>
    private bool CanReplaceSurvey()
    {
        if (!viewModel.HasMultipleParcels) return true;
        MessageBox.Show(this, "Use Parcel Manager to add a parcel to this multi-parcel project.",
            "Project parcels", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Set while the estate window exists, cleared by its Closed handler, and closed by
    /// ApplyEntitlements when the licence is withdrawn.
    /// </summary>
    private EstateLayoutWindow? estateWindow;

    /// <summary>
    /// Opens one estate layout window; an existing one is activated instead.
    /// </summary>
    private void OnEstateLayoutClicked(object sender, RoutedEventArgs e)
    {
        if (!AppLicense.Require(LicensedFeature.EstateLayout, this)) return;
        if (estateWindow is { IsLoaded: true } existing) { existing.Activate(); return; }
        // The context gives access to canvas parcels, the canvas selection as road candidates, the
        // project folder, name and CRS. The layout is loaded from and saved back to the project
        // through the callback.
        existing = new EstateLayoutWindow(new CompositeContext
        {
            CanvasParcels = CanvasParcels,
            RoadCandidates = () => viewModel.Workspace.SelectedEntities(),
            Folder = ProjectFolder,
            ProjectName = viewModel.ProjectName ?? string.Empty,
            ProjectCrs = viewModel.CoordinateSystem,
        }, viewModel.EstateLayout, layout => viewModel.EstateLayout = layout)
        { Owner = this };
        estateWindow = existing;
        existing.Closed += (_, _) => estateWindow = null;
        existing.Show();
    }

    /// <summary>The open survey as a report record; null when there is no parcel to describe yet.</summary>
    private ParcelInfo? CurrentParcel()
    {
        // Fewer than three survey points cannot describe a parcel.
        if (viewModel.SurveyPoints.Count < 3) return null;
        var info = ParcelInfoFactory.Create(viewModel.ProjectName, viewModel.CoordinateSystem, viewModel.SurveyPoints,
            normalPlanModel?.ToSettings() ?? viewModel.PlanSettings, null);
        // Also null when the record built from the points ends up with fewer than three.
        return info.Points.Count < 3 ? null : info;
    }

    /// <summary>Everything a composite diagram can be built from right now: the open parcel and every one in the file.</summary>
    private IReadOnlyList<ParcelChoice> CanvasParcels() => ParcelChoices.Find(
        viewModel.ProjectName ?? string.Empty, viewModel.CoordinateSystem ?? string.Empty, viewModel.SurveyPoints,
        normalPlanModel?.ToSettings() ?? viewModel.PlanSettings, null, viewModel.Workspace.Drawing.Entities, viewModel.ParcelCatalog);

    /// <summary>
    /// Null for a project that has never been saved.
    /// </summary>
    private string? ProjectFolder => viewModel.ProjectPath is { Length: > 0 } path ? Path.GetDirectoryName(path) : null;

    /// <summary>Open the parcel report for the current survey.</summary>
    private void OnParcelReportClicked(object sender, RoutedEventArgs e)
    {
        // A report needs a parcel; CurrentParcel prefers the open plan window's live settings over
        // the saved ones.
        if (!AppLicense.Require(LicensedFeature.ParcelReport, this)) return;
        var parcel = CurrentParcel();
        if (parcel is null)
        {
            MessageBox.Show(this, "A parcel report needs a project with at least three boundary points. "
                + "Open a project or import coordinates first.", "Parcel Report", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The report window can still throw a licence exception; it is shown as a message instead
        // of escaping.
        try { new ParcelReportWindow(parcel, ProjectFolder) { Owner = this }.ShowDialog(); }
        catch (FeatureNotLicensedException exception)
        { MessageBox.Show(this, exception.Message, "Parcel Report", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>
    /// Single composite window, cleared by its Closed handler and closed when its licence is
    /// withdrawn.
    /// </summary>
    private CompositePlotterWindow? compositeWindow;

    /// <summary>Open the composite plan plotter for the parcels of this project.</summary>
    private void OnCompositePlotterClicked(object sender, RoutedEventArgs e)
    {
        // Gated by licence and reused while loaded.
        if (!AppLicense.Require(LicensedFeature.CompositePlotter, this)) return;
        if (compositeWindow is { IsLoaded: true } existing)
        {
            existing.Activate();
            return;
        }
        try
        {
            // The session is loaded from the project, and the Save callback stores the window's
            // changes back on the view model.
            compositeWindow = new CompositePlotterWindow(new CompositeContext
            {
                CanvasParcels = CanvasParcels,
                Folder = ProjectFolder,
                ProjectName = viewModel.ProjectName ?? string.Empty,
                ProjectCrs = viewModel.CoordinateSystem ?? string.Empty,
                Session = viewModel.CompositeSession,
                Save = session => viewModel.CompositeSession = session,
            })
            { Owner = this };
            compositeWindow.Closed += (_, _) => compositeWindow = null;
            compositeWindow.Show();
        }
        catch (FeatureNotLicensedException exception)
        { MessageBox.Show(this, exception.Message, "Composite Plan Plotter", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
}
