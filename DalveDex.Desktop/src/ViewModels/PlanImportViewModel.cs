/*
 * Runs the review of one recognised survey plan before any of it is imported. LoadAsync awaits the
 * recognition pipeline and lists the coordinate tables it finds. Choosing a table fills Items from
 * that table's review, guesses the CRS from the page text, and resets every confirmation. Each
 * row's PropertyChanged goes to OnRowChanged, which refreshes the coordinate preview and, for
 * start and leg rows, rebuilds the traverse. Picked points with typed coordinates give a
 * calibration that trace mode uses to turn clicks into coordinate rows. CanImportCurrent gates
 * acceptance; AddReviewedParcel collects parcels that share one CRS, and Accept returns them or
 * the current review.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Recognition;
using DalveDex.Geometry;
using DalveDex.Licensing;
using DalveDex.CRS;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Drives the import review for one PDF, scanned PDF or picture.
///
/// Everything shown here is a candidate the person must be able to correct:
/// it is recognised, not known. Nothing is handed to the
/// document until <see cref="Accept"/> or <see cref="AcceptedImport"/>.
/// </summary>
public sealed partial class PlanImportViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Set only when a load finishes; until then it is null despite the null-forgiving initialiser,
    /// which is why OnSelectedCandidateChanged still tests it for null.
    /// </summary>
    PlanFileAnalysis analysis = null!;

    [ObservableProperty] CoordinateTableCandidate? selectedCandidate;
    [ObservableProperty] CoordinateReferenceSystem? selectedCrs;
    /// <summary>
    /// These three confirmations are all cleared whenever another table is chosen, and CrsConfirmed
    /// is also cleared whenever SelectedCrs changes, so a confirmation never carries over to
    /// different data.
    /// </summary>
    [ObservableProperty] bool crsConfirmed;
    [ObservableProperty] bool boundaryOrderConfirmed;
    [ObservableProperty] bool excludedRowsConfirmed;
    [ObservableProperty] string detectedCrs = "No explicit CRS identified. Select the document's CRS and confirm it.";
    [ObservableProperty] ImportItemRow? selectedItem;

    public ObservableCollection<CoordinateTableCandidate> Candidates { get; } = new();
    /// <summary>
    /// Parcels already accepted in this session, each with the same CoordinateSystem; cleared when
    /// a new file is loaded.
    /// </summary>
    public ObservableCollection<AcceptedImport> ReviewedParcels { get; } = new();
    public void AddReviewedParcel()
    {
        // Only adds when the current table passes CanImportCurrent and gives at least three parsed
        // points; AcceptCurrent can still refuse and return null.
        AcceptedImport? accepted;
        if (CanImportCurrent && PreviewPoints.Count >= 3)
        {
            accepted = AcceptCurrent();
            if (accepted is null) return;
        }
        else return;
        // Each new parcel is compared with every parcel already held, so mixing systems is refused
        // rather than silently combined.
        if (ReviewedParcels.Any(p => p.CoordinateSystem != accepted.CoordinateSystem))
        { Messages.Add("Selected parcels have different CRS definitions. Transform them explicitly using the CRS Manager before combining them in one project."); return; }
        // Clearing SelectedCandidate clears the review through OnSelectedCandidateChanged, so the
        // next table starts with no rows and no confirmations.
        ReviewedParcels.Add(accepted); SelectedCandidate = null; Summary = $"{ReviewedParcels.Count} reviewed parcel(s) selected. Choose another table or Plot Coordinates to commit this selection.";
        OnPropertyChanged(nameof(CanImport)); OnPropertyChanged(nameof(CanImportCurrent));
    }
    public void ClearReviewedParcels() { ReviewedParcels.Clear(); OnPropertyChanged(nameof(CanImport)); }
    /// <summary>
    /// Built once per instance: only projected systems measured in metres are offered.
    /// </summary>
    public IReadOnlyList<CoordinateReferenceSystem> CrsChoices { get; } = CrsRegistry.Default.Systems
        .Where(c => c.Kind == CrsKind.Projected && c.Units == "metre").ToList();
    /// <summary>
    /// Keeps the order of Items, so reordering Items changes the boundary order of the preview and
    /// import.
    /// </summary>
    public IEnumerable<ImportItemRow> CoordinateRows => Items.Where(i => i.Item.Kind == ImportItemKind.Point);
    /// <summary>
    /// Recomputed on every read; a selected row whose value does not parse is dropped here and just
    /// gives fewer points.
    /// </summary>
    public IReadOnlyList<Survey.SurveyPoint> PreviewPoints => CoordinateRows.Where(i => i.Accept)
        .Select(i => Survey.PlotSession.TryParsePoint(i.Value, out var p) ? new Survey.SurveyPoint(i.PointName, new Coordinate(p.Easting, p.Northing, i.Elevation)) : null)
        .OfType<Survey.SurveyPoint>().ToList();
    /// <summary>
    /// Checks in priority order and reports only the first that applies: unconfirmed exclusions,
    /// then flagged or unverified selected rows, then geometry problems of the parsed points. An
    /// empty string means no problem, which CanImportCurrent requires.
    /// </summary>
    public string PlotProblem => CoordinateRows.Any(i => !i.Accept) && !ExcludedRowsConfirmed
        ? "Some source coordinate rows are excluded or unreadable. Correct them or explicitly confirm their exclusion."
        : CoordinateRows.Any(i => i.Accept && (i.Problem.Length > 0 || i.Item.NeedsVerification))
        ? "Correct and check every selected coordinate against the document."
        : string.Join(" ", ImportGeometryValidation.Problems(PreviewPoints));
    /// <summary>
    /// With fewer than three points only the problem text is shown. Invariant culture makes N3 give
    /// output such as 1,234.500 whatever the machine's locale.
    /// </summary>
    public string CoordinateSummary
    { get { var points = PreviewPoints; if (points.Count < 3) return PlotProblem; var boundary = new Survey.SurveyBoundary(points); return string.Create(CultureInfo.InvariantCulture, $"{points.Count} points; area {boundary.Area.SquareMetres:N3} m²; perimeter {boundary.Perimeter.Metres:N3} m. {PlotProblem}"); } }
    public void MoveCoordinate(int direction)
    {
        // Direction is a step among coordinate rows only, such as -1 for up and +1 for down; any
        // other row kind is ignored.
        if (SelectedItem is not { Item.Kind: ImportItemKind.Point } row) return;
        // Example: Items [Field, P1, Note, P2] with P2 selected and direction -1 gives list [P1,
        // P2] and target 0, so Items.Move(3, 1) yields [Field, P2, P1, Note].
        var list = CoordinateRows.ToList(); int target = list.IndexOf(row) + direction;
        if (target < 0 || target >= list.Count) return;
        // Any reordering withdraws the boundary-order confirmation, so the new order must be
        // confirmed again.
        Items.Move(Items.IndexOf(row), Items.IndexOf(list[target])); BoundaryOrderConfirmed = false; RefreshCoordinatePreview();
    }
    /// <summary>
    /// Every property raised here is computed on read, so bindings only update when told; any
    /// change to rows or confirmations calls this.
    /// </summary>
    void RefreshCoordinatePreview() { OnPropertyChanged(nameof(CoordinateRows)); OnPropertyChanged(nameof(PreviewPoints)); OnPropertyChanged(nameof(PlotProblem)); OnPropertyChanged(nameof(CoordinateSummary)); OnPropertyChanged(nameof(CanImport)); OnPropertyChanged(nameof(CanImportCurrent)); }

    public PlanImportViewModel(IOcrEngine ocr)
    {
        // The licence check runs at construction, again at each load and again when accepting.
        LicenseGate.Demand(LicensedFeature.OcrImport);
        this.ocr = ocr;
    }

    public ObservableCollection<ImportItemRow> Items { get; } = new();
    public ObservableCollection<string> Messages { get; } = new();
    public ObservableCollection<CalibrationRow> CalibrationPoints { get; } = new();

    /// <summary>How the picked points make a straight mapping, if they make one.</summary>
    public PageCalibration? Calibration { get; private set; }

    /// <summary>The page to display: the chosen table's page, or the only page.</summary>
    public ImportPage? Page => SelectedCandidate?.Page ?? Review?.Analysis.Pages.ElementAtOrDefault(0);
    [ObservableProperty] string path = string.Empty;
    [ObservableProperty] bool isBusy;
    [ObservableProperty] double progressFraction;
    [ObservableProperty] string progressStage = string.Empty;
    [ObservableProperty] string summary = "Choose a PDF, JPG, PNG or TIFF of a survey plan.";
    [ObservableProperty] PlanImportReview? review;

    // --- Calibration by picked points ---------------------------------------
    [ObservableProperty] string calibrationMessage =
        "To trace or place anything on a picture, calibrate it: click a point you know on the picture, type its easting and northing, and add it. Two points give a position and scale; three or more also show how well they agree.";
    [ObservableProperty] string pendingText = "No point picked yet.";
    [ObservableProperty] string knownEasting = string.Empty;
    [ObservableProperty] string knownNorthing = string.Empty;

    // --- Reading around parcel corners --------------------------------------
    [ObservableProperty] bool traceMode;
    [ObservableProperty] string parcelSummary = "No parcel yet.";
    /// <summary>
    /// Given in percent; RebuildTraverse clamps negatives to zero and divides by 100, so 0.1
    /// becomes a share of 0.001.
    /// </summary>
    [ObservableProperty] double closingTolerancePercent = 0.1;
    ReconstructedParcel? parcel;
    /// <summary>
    /// Messages that the last traverse rebuild added to Messages, kept so that the next rebuild
    /// removes only those and leaves the pipeline's own messages.
    /// </summary>
    readonly List<string> parcelMessages = new();

    public ReconstructedParcel? Parcel => parcel;

    /// <summary>
    /// True when the current table can be imported or earlier reviewed parcels are waiting.
    /// </summary>
    public bool CanImport => !IsBusy &&
        (CanImportCurrent || ReviewedParcels.Count > 0);
    /// <summary>
    /// Needs at least one selected, verified, problem-free field or point row. When the table has
    /// coordinate rows it also needs at least one selected, a chosen and confirmed CRS, a confirmed
    /// order and no plot problem; a table without coordinate rows needs no CRS.
    /// </summary>
    public bool CanImportCurrent => !IsBusy && Items.Any(i => i.Accept && !i.Item.NeedsVerification && i.Problem.Length == 0
        && i.Item.Kind is ImportItemKind.Field or ImportItemKind.Point)
        && (!CoordinateRows.Any() || (CoordinateRows.Any(i => i.Accept) && CrsConfirmed && SelectedCrs is not null && BoundaryOrderConfirmed && PlotProblem.Length == 0));
    public bool HasReview => Review?.Analysis.Succeeded == true;

    /// <summary>Points can be picked once a file has been read.</summary>
    public bool CanCalibrate => HasReview;

    public string OcrStatus => ocr is null
        ? "OCR: not used"
        : ocr.IsAvailable ? "OCR: Windows text recognition (on this computer)"
                          : $"OCR unavailable: {ocr.UnavailableReason}";

    /// <summary>
    /// Null OCR engine is allowed; OcrStatus then reports that OCR is not used.
    /// </summary>
    readonly IOcrEngine? ocr;
    /// <summary>
    /// Belongs to the load now running; its identity is compared inside LoadAsync to tell whether
    /// that load has been replaced or cancelled.
    /// </summary>
    CancellationTokenSource? cancellation;
    PagePointD? pendingPoint;
    /// <summary>
    /// Numbers traced corners T1, T2 and so on; reset only by ClearReview, so removing a traced row
    /// does not reuse its number.
    /// </summary>
    int traced;
    /// <summary>
    /// While true, OnRowChanged ignores row changes so a bulk edit triggers one rebuild instead of
    /// one per row.
    /// </summary>
    bool updatingRows;

    /// <summary>Analyses the chosen file. Image work runs off the UI thread.</summary>
    public async Task LoadAsync(string file)
    {
        LicenseGate.Demand(LicensedFeature.OcrImport);

        // Stops and forgets any earlier load, so its later callbacks see a different source and
        // leave this load's state alone.
        Cancel();
        Path = file;
        Candidates.Clear();
        ReviewedParcels.Clear();
        SelectedCandidate = null;
        ClearReview();
        IsBusy = true;
        ProgressFraction = 0;
        ProgressStage = "Starting";
        var operation = new CancellationTokenSource();
        cancellation = operation;
        CancellationToken token = operation.Token;
        var progress = new Progress<ImportProgress>(p =>
        {
            // Progress from a load that has been replaced or cancelled is dropped.
            if (!ReferenceEquals(cancellation, operation)) return;
            ProgressFraction = p.Fraction;
            ProgressStage = p.Stage;
        });

        try
        {
            // Resuming on the captured context keeps the collection and property updates below on
            // the same context as the bindings.
            PlanImportReview result = await PlanImportPipeline.RunAsync(file, ocr, progress, token).ConfigureAwait(true);
            if (!ReferenceEquals(cancellation, operation)) return;   // a newer file replaced this one
            analysis = result.Analysis;
            Candidates.Clear();
            foreach (CoordinateTableCandidate table in CoordinateTables.Find(result.Analysis))
                Candidates.Add(table);
            // A single table is selected at once, which builds its review through
            // OnSelectedCandidateChanged and sets Summary there; otherwise the person must choose.
            SelectedCandidate = Candidates.Count == 1 ? Candidates[0] : null;
            if (Candidates.Count != 1)
                Summary = Candidates.Count > 1 ? "Multiple document tables/blocks found. Select one to review; unrelated schedules are never joined."
                : result.Analysis.Error ?? "No readable pages.";
        }
        catch (OperationCanceledException)
        {
            // A null source means Cancel was called with no newer load, so this load reports the
            // cancellation; a newer load stays silent about the old one.
            if (ReferenceEquals(cancellation, operation) || cancellation is null)
                Summary = "Cancelled. Nothing was imported.";
        }
        finally
        {
            // Only the current load, or one cancelled without a replacement, clears the busy
            // state; a newer load keeps its own progress display.
            if (ReferenceEquals(cancellation, operation) || cancellation is null)
            {
                cancellation = null;
                IsBusy = false;
                ProgressStage = string.Empty;
                OnPropertyChanged(nameof(CanImport));
                OnPropertyChanged(nameof(CanImportCurrent));
            }
            operation.Dispose();
        }
    }

    partial void OnSelectedCandidateChanged(CoordinateTableCandidate? value)
    {
        // Setting SelectedCrs to null here also runs OnSelectedCrsChanged, which refreshes the
        // preview.
        BoundaryOrderConfirmed = CrsConfirmed = ExcludedRowsConfirmed = false; SelectedCrs = null;
        if (value is null || analysis is null) { ClearReview(); return; }
        ShowReview(value.Review(analysis));
        // CRS detection works on the text of the chosen table's page: a system matches on its
        // code, its name, or any alias longer than eight characters.
        string text = string.Join(" ", PlanInterpreter.BuildLines(value.Page.Texts).Select(l => l.Original));
        var matches = CrsChoices.Where(c => text.Contains(c.Code, StringComparison.OrdinalIgnoreCase) || text.Contains(c.Name, StringComparison.OrdinalIgnoreCase)
            || c.Aliases.Any(a => a.Length > 8 && text.Contains(a, StringComparison.OrdinalIgnoreCase))).ToList();
        // Only a single match is taken; none or several leave the choice empty. Setting it clears
        // CrsConfirmed, so even a detected CRS must be confirmed.
        SelectedCrs = matches.Count == 1 ? matches[0] : null;
        DetectedCrs = SelectedCrs is null ? "No unambiguous explicit CRS identified. Select and confirm the document's CRS." : $"Document states: {SelectedCrs.Name}. Confirm before plotting.";
    }

    partial void OnSelectedCrsChanged(CoordinateReferenceSystem? value) { CrsConfirmed = false; RefreshCoordinatePreview(); }

    partial void OnCrsConfirmedChanged(bool value) => RefreshCoordinatePreview();
    partial void OnBoundaryOrderConfirmedChanged(bool value) => RefreshCoordinatePreview();
    partial void OnExcludedRowsConfirmedChanged(bool value) => RefreshCoordinatePreview();

    /// <summary>Stops any work still in progress. The document calls this on close.</summary>
    public void Dispose() => Cancel();

    /// <summary>Stops any work still in progress. Safe to call more than once.</summary>
    public void Cancel()
    {
        // Nulling the field afterwards makes repeat calls do nothing.
        cancellation?.Cancel();
        cancellation?.Dispose();
        cancellation = null;
    }

    // --- Calibration ---------------------------------------------------------

    /// <summary>Remembers a picture point; the person then names what it is.</summary>
    public void PickPoint(PagePointD point)
    {
        // In trace mode a click becomes a traced corner at once instead of a pending calibration
        // point.
        if (TraceMode)
        {
            TracePoint(point);
            return;
        }

        // A new pick replaces any earlier pick that was not yet added.
        pendingPoint = point;
        PendingText = $"Picked ({point.X:F0}, {point.Y:F0}) on the picture. " +
                      "Type its easting and northing, then Add known point.";
    }

    /// <summary>Turns the remembered picture point plus the typed values into a calibration row.</summary>
    public bool AddKnownPoint()
    {
        if (pendingPoint is not { } picked)
        {
            CalibrationMessage = "Click the point on the picture first.";
            return false;
        }
        // Invariant culture means a dot decimal separator; thousands separators are not allowed by
        // Float, and parsed values such as NaN or Infinity are refused by the finiteness test.
        if (!double.TryParse(KnownEasting, NumberStyles.Float, CultureInfo.InvariantCulture, out double easting) ||
            !double.TryParse(KnownNorthing, NumberStyles.Float, CultureInfo.InvariantCulture, out double northing) ||
            !double.IsFinite(easting) || !double.IsFinite(northing))
        {
            // The picked point is kept on failure so only the numbers need retyping.
            CalibrationMessage = "Type the easting and northing as numbers.";
            return false;
        }

        CalibrationPoints.Add(new CalibrationRow(picked, easting, northing));
        pendingPoint = null;
        PendingText = "No point picked yet.";
        KnownEasting = KnownNorthing = string.Empty;
        // Every added or removed row re-solves the calibration from all remaining rows.
        Recalibrate();
        return true;
    }

    /// <summary>Removes one calibration row.</summary>
    public void RemoveKnownPoint(CalibrationRow row)
    {
        CalibrationPoints.Remove(row);
        Recalibrate();
    }

    // --- Reading around parcel corners --------------------------------------

    /// <summary>
    /// Records one parcel corner traced on the picture, placed on the ground
    /// through the current calibration, as a checked and selected coordinate row.
    /// </summary>
    /// <returns>The new row, or null when there is no calibration yet.</returns>
    public ImportItemRow? TracePoint(PagePointD point)
    {
        PageCalibration? calibration = Calibration;
        if (calibration is null)
        {
            CalibrationMessage = "Calibrate the picture first; a traced point without a calibration would have no coordinates.";
            return null;
        }

        // The calibration is read once above, so the position and the accuracy note both come from
        // the same solve.
        var ground = calibration.ToGround(point);
        traced++;
        string name = "T" + traced.ToString(CultureInfo.InvariantCulture);
        var row = new ImportItemRow(new ImportItem(
            ImportItemKind.Point, name, "Traced corner " + name,
            string.Create(CultureInfo.InvariantCulture, $"{ground.Easting:F3},{ground.Northing:F3}"),
            0.7, ValueSource.Traced,
            string.Create(CultureInfo.InvariantCulture, $"Traced on the picture; one pixel is about {calibration.PixelAccuracyMetres():F3} m on the ground."))
        { Verified = true, Accept = true });
        row.PropertyChanged += OnRowChanged;
        Items.Add(row);
        OnPropertyChanged(nameof(CanImport));
        return row;
    }

    /// <summary>Applies the calibration to the checked items and keeps the solve message fresh.</summary>
    void Recalibrate()
    {
        // Removing the last control row clears the calibration, and TracePoint then refuses new
        // corners.
        if (CalibrationPoints.Count == 0)
        {
            Calibration = null;
            CalibrationMessage = "Not calibrated.";
        }
        else
        {
            var controls = CalibrationPoints
                .Select(r => new ControlPair(r.Page, new Coordinate(r.Easting, r.Northing)))
                .ToList();
            // Solve returns either a calibration with its message or null with the reason, which
            // is shown as is.
            var (calibration, message) = PageCalibration.Solve(controls);
            Calibration = calibration;
            CalibrationMessage = calibration is null
                ? message
                : message + string.Create(CultureInfo.InvariantCulture, $" One pixel is about {calibration.PixelAccuracyMetres():F3} m.");
        }

        // Calibration has a plain private setter, so its change is raised by hand.
        OnPropertyChanged(nameof(Calibration));
    }

    // --- Reviewing -----------------------------------------------------------

    /// <summary>
    /// Ticks Checked on every readable row that was not derived: meta values,
    /// coordinates, traverse legs and leg dimensions. Meta and coordinate rows
    /// are also selected for import; the traverse is then rebuilt.
    /// </summary>
    public void ConfirmAllChecked()
    {
        updatingRows = true;
        try
        {
            // A snapshot is iterated because rows change while the loop runs.
            foreach (ImportItemRow row in Items.ToList())
            {
                // Rows with a problem and derived corner rows are skipped. Start and leg rows are
                // only marked verified; field and point rows are also selected.
                bool reviewedByRow = row.Problem.Length == 0 && !row.Item.Derived
                    && (row.Item.Kind is ImportItemKind.Point or ImportItemKind.Start or ImportItemKind.Field
                        || (row.Item.Kind == ImportItemKind.Annotation && row.Item.Key == "LEG"));
                if (!reviewedByRow) continue;
                row.Verified = true;
                if (row.Item.Kind is ImportItemKind.Field or ImportItemKind.Point)
                    row.Accept = true;
            }
        }
        finally
        {
            updatingRows = false;
        }

        // One rebuild and one refresh follow the bulk edit, since OnRowChanged ignored the
        // individual changes.
        RebuildTraverse();
        RefreshCoordinatePreview();
    }

    /// <summary>Rebuilds the traverse corners from whatever is currently checked.</summary>
    public void RebuildTraverse()
    {
        // Without a start row there is no traverse to rebuild, and the previous corners and
        // messages stay as they are.
        if (Review is null || !Items.Any(r => r.Item.Kind == ImportItemKind.Start)) return;

        // The first field keyed Area supplies the stated area, or null if there is none.
        double? area = Items.FirstOrDefault(r => r.Item.Kind == ImportItemKind.Field && r.Item.Key == "Area") is { } a
            ? ParcelReconstructor.ParseArea(a.Value) : null;
        var result = TraverseRebuilder.Rebuild(
            Items.Select(r => r.Item).ToList(),
            area,
            Math.Max(0, ClosingTolerancePercent) / 100.0);

        // Earlier derived corners and the messages of the last rebuild are removed before the new
        // ones are added, so repeated rebuilds never stack up.
        foreach (ImportItemRow old in Items.Where(r => r.Item.Derived).ToList())
            Items.Remove(old);
        foreach (string message in parcelMessages)
            Messages.Remove(message);
        parcelMessages.Clear();

        foreach (ImportItem corner in result.Corners)
        {
            var row = new ImportItemRow(corner);
            row.PropertyChanged += OnRowChanged;
            Items.Add(row);
        }

        // Duplicate messages are shown once and tracked for removal at the next rebuild.
        foreach (string message in result.Messages.Distinct())
        {
            parcelMessages.Add(message);
            Messages.Add(message);
        }

        parcel = result.Parcel;
        // Closes is compared with true, so a null result is reported as not closing.
        ParcelSummary = result.Parcel is { } p
            ? string.Create(CultureInfo.InvariantCulture,
                $"{p.Points.Count} corners, area {p.AreaSquareMetres:N3} sq m. ") +
                (p.Closes == true
                    ? string.Create(CultureInfo.InvariantCulture, $"The legs close (misclosure {p.ClosingErrorMetres:F3} m).")
                    : string.Create(CultureInfo.InvariantCulture, $"The legs do NOT close: the last point is {p.ClosingErrorMetres:F3} m from the start.")) +
                (result.Corners.Any(c => c.Accept)
                    ? " Ready to import."
                    : " Tick Checked on the values (or use Mark all as checked) to import it.")
            : "No parcel could be built yet. See the notes below.";
        OnPropertyChanged(nameof(Parcel));
        OnPropertyChanged(nameof(CanImport));
    }

    /// <summary>Rebuilds when a row the traverse depends on changes.</summary>
    void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Bulk edits set updatingRows and do their own refresh afterwards.
        if (updatingRows) return;
        RefreshCoordinatePreview();
        OnPropertyChanged(nameof(CanImport));
        // Derived corner rows never trigger a rebuild, since they are what the rebuild replaces;
        // other property changes only refresh the preview.
        if (sender is not ImportItemRow { Item.Derived: false } row ||
            e.PropertyName is not (nameof(ImportItemRow.Value) or nameof(ImportItemRow.Accept) or nameof(ImportItemRow.Verified)))
            return;

        if (row.Item.Kind == ImportItemKind.Start ||
            (row.Item.Kind == ImportItemKind.Annotation && row.Item.Key == "LEG"))
            RebuildTraverse();
    }

    /// <summary>
    /// Resets everything tied to one table's review, including calibration and the trace counter;
    /// Candidates and ReviewedParcels are left alone.
    /// </summary>
    void ClearReview()
    {
        Items.Clear();
        parcel = null;
        parcelMessages.Clear();
        ParcelSummary = "No parcel yet.";
        Messages.Clear();
        CalibrationPoints.Clear();
        Calibration = null;
        Review = null;
        traced = 0;
        pendingPoint = null;
        OnPropertyChanged(nameof(HasReview));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(Page));
    }

    void ShowReview(PlanImportReview result)
    {
        ClearReview();
        Review = result;

        foreach (string message in result.Messages)
            Messages.Add(message);

        foreach (ImportItem item in result.Items)
        {
            var row = new ImportItemRow(item);
            row.PropertyChanged += OnRowChanged;
            Items.Add(row);
        }

        parcel = result.Parcel;
        // The messages that a rebuild of the unedited items yields are removed first, so those
        // copied in from result.Messages do not appear twice once RebuildTraverse adds its own
        // tracked copies.
        if (result.Items.Any(i => i.Kind == ImportItemKind.Start))
        {
            // Direct reconstruction already put the corners and the parcel
            // (with its computed area) in place; the rebuild then refreshes
            // it from whatever is actually checked.
            foreach (string old in TraverseRebuilder.Rebuild(result.Items, null, ParcelReconstructor.ClosingToleranceShare).Messages)
                Messages.Remove(old);
            RebuildTraverse();
        }
        else if (result.Parcel is { } p)
            ParcelSummary = string.Create(CultureInfo.InvariantCulture,
                $"{p.Points.Count} corners listed on the plan, area {p.AreaSquareMetres:N3} sq m.");

        // The summary names how the source was read, or gives the analysis error when reading
        // failed.
        Summary = result.Analysis.Succeeded
            ? $"{(result.Analysis.Kind == ImportSourceKind.VectorPdf ? "Vector PDF: text and linework read directly" : result.Analysis.Kind == ImportSourceKind.ImagePdf ? "Scanned PDF: a picture; values come from OCR" : result.Analysis.Kind == ImportSourceKind.Image ? "Picture: values come from OCR" : "Unknown")}. {result.Items.Count} items found."
            : result.Analysis.Error ?? "The file could not be read.";
        OnPropertyChanged(nameof(HasReview));
        OnPropertyChanged(nameof(CanCalibrate));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(OcrStatus));
        RefreshCoordinatePreview();
    }



    /// <summary>The closing-error cutoff changed; the last attempt is re-judged.</summary>
    partial void OnClosingTolerancePercentChanged(double value) => RebuildTraverse();

    /// <summary>
    /// The person has checked the points and legs; turn them into the document's own object.
    ///
    /// Parcels already added for review are returned together, the first one
    /// carrying the others; otherwise the current review is accepted.
    /// </summary>
    public AcceptedImport? Accept()
    {
        // The first reviewed parcel is copied with the rest attached as AdditionalParcels;
        // ReviewedParcels itself is left unchanged.
        if (ReviewedParcels.Count > 0)
        {
            return ReviewedParcels[0] with { AdditionalParcels = ReviewedParcels.Skip(1).ToList() };
        }
        return AcceptCurrent();
    }

    AcceptedImport? AcceptCurrent()
    {
        LicenseGate.Demand(LicensedFeature.OcrImport);

        if (Review is null) return null;

        // Every row's item is passed on, selected or not, together with the parcel last built by
        // the traverse rebuild.
        IReadOnlyList<ImportItem> accepted = Items.Select(r => r.Item).ToList();
        bool checkedPlotPoints = Items.Any(i => i.Accept && i.Item.Kind == ImportItemKind.Point);
        // Only a review with selected coordinate rows must pass CanImportCurrent here; a review
        // with only field rows is accepted without it.
        if (checkedPlotPoints && !CanImportCurrent) return null;
        var result = new PlanImportReview(Review.Analysis, Review.Interpretation,
            parcel, accepted, Review.Messages);
        // The CRS is recorded by name and stays null when none was chosen.
        return result.Accept() with { CoordinateSystem = SelectedCrs?.Name };
    }
}
