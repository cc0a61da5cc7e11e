using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.CRS;
using DalveDex.Data.ControlDatabase;
using DalveDex.Geometry;
using DalveDex.Licensing;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// The screen that owns the control database. Everything that would otherwise be a
/// "control finder" is here as well, because finding a control is "list the lot, filter the
/// lot and let the user choose", which is what this screen does (see
/// <see cref="ControlIndex"/> for the module that does the computing).
/// </summary>
public sealed partial class ControlDatabaseViewModel : ObservableObject
{
    static Lazy<ControlDatabaseService> _database = new(() => null);

    readonly ControlDatabaseService service;
    readonly Func<Coordinate?> parcelCentre;
    readonly Func<string> projectCrs;
    ControlIndex? datasetIndex;

    /// <summary>The control database shared by every screen that uses it, created on first use.</summary>
    public static ControlDatabaseService Database
    {
        get => _database.Value;
        // Each assignment wraps the value in a new Lazy, so later reads return exactly that
        // instance. View models already built keep the service they were given.
        set => _database = new Lazy<ControlDatabaseService>(() => value);
    }

    /// <summary>Replaces the shared database with one created on first use.</summary>
    internal static void ConfigureDatabase(Func<ControlDatabaseService> create) => _database = new Lazy<ControlDatabaseService>(create);

    public ControlDatabaseViewModel(ControlDatabaseService service, Func<Coordinate?> parcelCentre, Func<string> projectCrs)
        : this(service, parcelCentre, projectCrs, null) { }

    internal ControlDatabaseViewModel(ControlDatabaseService service, Func<Coordinate?> parcelCentre, Func<string> projectCrs, string? projectState)
    {
        // The licence check runs before the arguments are validated. An unlicensed caller
        // therefore fails here whatever it passed.
        LicenseGate.Demand(LicensedFeature.ControlDatabase);
        this.service = service ?? throw new ArgumentNullException(nameof(service));
        this.parcelCentre = parcelCentre ?? throw new ArgumentNullException(nameof(parcelCentre));
        this.projectCrs = projectCrs ?? throw new ArgumentNullException(nameof(projectCrs));
        // The screen opens on the official controls for a Lagos project, on the imported ones for
        // any other state, and on everything when the project's state is not known.
        dataset = string.IsNullOrWhiteSpace(projectState) ? AllDatasets
            : string.Equals(projectState, "Lagos", StringComparison.OrdinalIgnoreCase) && service.OfficialInfo is not null ? OfficialDataset
            : ImportedDataset;
        // The service keeps a reference to this handler. Detach must be called to remove it when
        // the screen closes.
        service.Changed += OnServiceChanged;
        // Runs Suggest and Recommend straight away, so the parcelCentre and projectCrs delegates
        // are called during construction.
        Refresh();
    }

    void OnServiceChanged(object sender, EventArgs e)
    {
        // The cached index is dropped before Refresh so the next search rebuilds it from the
        // changed records.
        datasetIndex = null;
        Refresh();
    }

    /// <summary>The records of the chosen set of datasets.</summary>
    IEnumerable<ControlRecord> DatasetRecords => Dataset switch
    {
        OfficialDataset => service.Records.Where(r => r.IsOfficial),
        ImportedDataset => service.Records.Where(r => !r.IsOfficial),
        _ => service.Records,
    };

    /// <summary>
    /// The chosen set of datasets' own coordinate system: the official's, or the user's own, or
    /// (for "All datasets") whatever the records themselves declare. Distances are measured
    /// within one system, so the dataset supplies it rather than the project (the project's
    /// system is only what the *result* is expressed in).
    /// </summary>
    string DatasetCrs => Dataset switch
    {
        OfficialDataset => service.OfficialInfo?.Crs ?? string.Empty,
        ImportedDataset => service.UserSuperseded ? string.Empty : service.Info?.Crs ?? string.Empty,
        _ => service.Crs,
    };

    /// <summary>
    /// The chosen set of datasets, indexed once (the spatial index is rebuilt whenever a dataset
    /// changes; the distances against it are computed per search).
    /// </summary>
    ControlIndex DatasetIndex =>
        datasetIndex ??= new ControlIndex(DatasetRecords
            .Where(r => r.IsValid && CrsRegistry.Default.AreSame(r.Crs, DatasetCrs))
            .Select(r => new IndexedControl(r.Id, r.Name, r.Position, r.Class)), 1000d);

    public void Detach() => service.Changed -= OnServiceChanged;

    public const string All = "All";
    /// <summary>
    /// These strings are shown in the dataset list and are also the keys the switches match on.
    /// Changing one changes both.
    /// </summary>
    const string OfficialDataset = "Lagos official controls";
    const string ImportedDataset = "Imported controls";
    const string AllDatasets = "All datasets";

    /// <summary>Which datasets the screen shows.</summary>
    [ObservableProperty] string dataset;
    public IReadOnlyList<string> Datasets { get; } = [AllDatasets, OfficialDataset, ImportedDataset];

    public static IReadOnlyList<string> OrderChoices { get; } = new List<string> { All }
        .Concat(Enum.GetValues<ControlOrder>().Select(ControlClassification.Describe)).ToList();
    public static IReadOnlyList<string> StatusChoices { get; } = [All, "Valid", "Held back for review"];
    public static IReadOnlyList<ControlOrder> Orders { get; } = Enum.GetValues<ControlOrder>();

    public IReadOnlyList<string> FamilyChoices
    {
        get
        {
            // This relies on every non-"All" OrderFilter being one of OrderChoices, which are
            // built from the same Describe text that ParseOrder matches. Any other text makes the
            // null-forgiving Value throw.
            IReadOnlyList<string> families = OrderFilter == All
                ? ControlClassification.Families : ControlClassification.FamiliesOf(ParseOrder(OrderFilter)!.Value);
            return new List<string> { All }.Concat(families).ToList();
        }
    }

    /// <summary>The search for "the nearest control of this type", which lists one family at a time.</summary>
    public IReadOnlyList<string> SelectableFamilies => ControlClassification.FamiliesOf(SelectedOrder);

    [ObservableProperty] string search = string.Empty;
    [ObservableProperty] string orderFilter = All;
    [ObservableProperty] string familyFilter = All;
    [ObservableProperty] string statusFilter = All;
    // The order is the default family's own (YTT is second order), so the family box starts on it.
    [ObservableProperty] ControlOrder selectedOrder = ControlOrder.Second;
    [ObservableProperty] string selectedFamily = "YTT";

    public ObservableCollection<ControlRow> Rows { get; } = new();
    public ObservableCollection<SuggestedControl> Nearest { get; } = new();
    public ObservableCollection<RecommendedGroup> Recommendations { get; } = new();

    public string CountText { get; private set; } = string.Empty;
    public string RecommendationNote { get; private set; } = string.Empty;

    [ObservableProperty] RecommendedGroup? selectedRecommendation;
    public string SearchNote { get; private set; } = string.Empty;
    public string Details { get; private set; } = string.Empty;

    [ObservableProperty] ControlRow? selectedRow;

    /// <summary>What the database holds, in two lines (the official one and, if there is one, the user's own).</summary>
    public string InfoText
    {
        get
        {
            if (!service.HasData) return "No control data yet. Import your control DXF (or a CSV) to build it; it stays on this computer.";
            return string.Join(Environment.NewLine, new[] { OfficialText, UserText }.Where(t => t.Length > 0));
        }
    }

    public string OfficialText
    {
        get
        {
            ControlDatabaseInfo? info = service.OfficialInfo;
            return info is null ? string.Empty : $"OFFICIAL   Dataset: {info.Name}   ·   CRS: {info.Crs}   ·   Records: {info.PointCount:N0}   ·   Status: Installed with BRIDADEX   ·   Mode: Read-only   ·   Dataset version {info.DatasetVersion}";
        }
    }

    public string UserText
    {
        get
        {
            ControlDatabaseInfo? info = service.Info;
            if (info is null) return "YOUR DATA   None imported. Import DXF or CSV adds your own controls; the official dataset is never changed.";
            if (service.UserSuperseded) return "YOUR DATA   " + info.Name + " was built from the same file as the official dataset, so it is not shown twice (the file is kept; Remove Database deletes it).";
            return $"YOUR DATA   {info.Name}   ·   Source: {info.SourceFile}   ·   Version {info.Version}   ·   Imported {info.ImportedAt.ToLocalTime():d MMM yyyy HH:mm}   ·   {info.PointCount:N0} valid controls   ·   {info.Crs}   ·   Mode: Editable";
        }
    }

    public bool HasDatabase => service.HasData;

    /// <summary>The business rule, stated where the user is looking at it.</summary>
    public string RuleText
    {
        get
        {
            string? family = SelectedFamily;
            return family is null
                ? "Choose the control type the survey uses."
                : $"All three controls must be {family}. Other types ({string.Join(", ", ControlClassification.Families.Where(x => x != family).Take(4))}, …) are never suggested, however close.";
        }
    }

    /// <summary>Whether a record of the user's own, pending review, can be accepted or rejected.</summary>
    public bool CanReview
    {
        get
        {
            ControlRecord? record = SelectedRow?.Record;
            // Only the user's own records qualify, only while held back, and only with one of
            // these three issues. Official records are never reviewable.
            return record is not null && !record.IsOfficial && !record.IsValid
                && record.Issue is "Conflict" or "Suspicious" or "Rejected";
        }
    }

    public string CrsDifference
    {
        get
        {
            string database = DatasetCrs;
            string project = projectCrs();
            // Empty when the dataset has no system, so no warning appears for a dataset that
            // cannot be searched anyway.
            return database.Length > 0 && !CrsRegistry.Default.AreSame(database, project)
                ? "CONTROL DATABASE CRS DIFFERENCE\nControl database: " + database + "\nCurrent project: " + project : string.Empty;
        }
    }

    /// <summary>How many of the chosen dataset's valid controls there are of a class, without listing them.</summary>
    public int CountOf(string family) => DatasetRecords.Where(r => r.IsValid && r.Family == family).Count();

    public void Refresh()
    {
        string search = ControlClassification.Normalize(Search);
        ControlOrder? order = ParseOrder(OrderFilter);

        IEnumerable<ControlRecord> records = DatasetRecords;
        // The search text goes through the same Normalize as NormalizedName, and the match is
        // ordinal and case-sensitive.
        if (search.Length > 0) records = records.Where(r => r.NormalizedName.Contains(search, StringComparison.Ordinal));
        if (order is { } o) records = records.Where(r => r.Order == o);
        if (FamilyFilter != All) records = records.Where(r => r.Family == FamilyFilter);
        records = StatusFilter switch
        {
            "Valid" => records.Where(r => r.IsValid),
            "Held back for review" => records.Where(r => !r.IsValid),
            _ => records,
        };

        var all = records.ToList();
        Rows.Clear();
        // At most 5,000 rows are added to the grid. all.Count still counts every match, so the
        // count text can report more than are listed.
        foreach (ControlRecord record in all.Take(5000)) Rows.Add(new ControlRow(record));

        // The valid and held-back figures count the whole dataset, not the filtered rows. Only
        // "shown" reflects the filters.
        CountText = $"{all.Count:N0} shown ({DatasetRecords.Where(r => r.IsValid).Count():N0} valid, {DatasetRecords.Where(r => !r.IsValid).Count():N0} held back for review){(all.Count > 5000 ? "; the first 5,000 are listed, narrow the search to see the rest" : string.Empty)}.";

        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(InfoText));
        OnPropertyChanged(nameof(HasDatabase));
        OnPropertyChanged(nameof(CrsDifference));
        Suggest();
        Recommend();
    }

    /// <summary>
    /// The nearest controls of the chosen type to this parcel, from the chosen dataset's control index.
    /// Distances are measured in the dataset's own coordinate system (no mixing across CRSs).
    /// </summary>
    public void Suggest()
    {
        Nearest.Clear();
        SearchNote = string.Empty;
        // An empty DatasetCrs means the chosen dataset has no usable system. This happens when
        // there is no imported data, or when the user's data is superseded by the official one.
        if (DatasetCrs.Length == 0 || SelectedFamily is not { } family)
        {
            SearchNote = "Choose a dataset containing controls.";
            Notify();
            return;
        }
        if (parcelCentre() is not { } parcel)
        {
            SearchNote = "Load the parcel first: the nearest controls are measured from it.";
            Notify();
            return;
        }

        // The finder is a projected 2D search, so the parcel centre must be expressed in the
        // dataset's CRS. No verified transform => say so, and report nothing.
        Coordinate queryPoint = parcel;
        string project = projectCrs();
        string database = DatasetCrs;
        if (!CrsRegistry.Default.AreSame(database, project))
        {
            TransformationPlan plan = CrsRegistry.Default.Plan(project, database);
            if (!plan.IsAvailable)
            {
                SearchNote = $"The project's coordinate system ({project}) is not the control database's ({database}), and BRIDADEX has no verified transformation between them. Set the project's coordinate system (Survey, Coordinate Reference System) before searching; no distance is measured across coordinate systems.";
                Notify();
                return;
            }
            // Easting goes in as X and northing as Y. The result is read back the same way.
            CrsCoordinate transformed = plan.Transform(new CrsCoordinate(parcel.Easting, parcel.Northing));
            queryPoint = new Coordinate(transformed.X, transformed.Y);
            SearchNote = $"The parcel's position was transformed from {project} to {database} for the search. Controls you accept are transformed to the project's system only if you choose to.";
        }

        int rank = 1;
        foreach (NearbyControl near in DatasetIndex.Nearest(family, queryPoint, 3))
        {
            ControlRecord? record = service.Find(near.Control.Id);
            // Records removed from the service since the index was built are skipped. Rank
            // increments only on an add, so ranks stay 1, 2, 3 with no gaps.
            if (record is not null) Nearest.Add(new SuggestedControl(rank++, record, near.Distance, near.Bearing));
        }
        // The shortfall is appended to any transform note rather than replacing it.
        if (Nearest.Count < 3)
            SearchNote = (SearchNote.Length > 0 ? SearchNote + " " : string.Empty) + $"Only {Nearest.Count} valid {family} control(s) in the database.";
        Notify();
    }

    /// <summary>The suggestions and the reason each was (not) made, so the user can say why not.</summary>
    public void Recommend()
    {
        Recommendations.Clear();
        RecommendationNote = string.Empty;
        // Unlike Suggest, this does not need a selected family, because the recommender considers
        // every family.
        if (DatasetCrs.Length == 0)
        {
            RecommendationNote = "The selected dataset has no controls. Choose another dataset or import controls for this project.";
            OnPropertyChanged(nameof(RecommendationNote));
            return;
        }
        if (parcelCentre() is not { } parcel)
        {
            RecommendationNote = "Load the parcel first: controls are recommended from where it is.";
            OnPropertyChanged(nameof(RecommendationNote));
            return;
        }
        // A projected search: the parcel has to be in the dataset's coordinate system (see Suggest).
        Coordinate queryPoint = parcel;
        string project = projectCrs();
        string database = DatasetCrs;
        if (!CrsRegistry.Default.AreSame(database, project))
        {
            TransformationPlan plan = CrsRegistry.Default.Plan(project, database);
            if (!plan.IsAvailable)
            {
                RecommendationNote = $"The project's coordinate system ({project}) is not the control database's ({database}) and there is no verified transformation between them, so no recommendation can be made.";
                OnPropertyChanged(nameof(RecommendationNote));
                return;
            }
            CrsCoordinate transformed = plan.Transform(new CrsCoordinate(parcel.Easting, parcel.Northing));
            queryPoint = new Coordinate(transformed.X, transformed.Y);
        }

        // Every class comes back here, not just the ones the recommender may pick.
        var candidates = new List<IndexedControl>();
        foreach (string family in ControlClassification.Families)
            candidates.AddRange(DatasetIndex.Nearest(family, queryPoint, 9).Select(n => n.Control));
        // The parcel point passed here is already in the dataset's system, the same system the
        // candidates are in.
        ControlRecommendation recommendation = ControlRecommender.Recommend(candidates, queryPoint);

        foreach (ControlGroupSuggestion suggestion in recommendation.Suggestions)
        {
            var members = new List<SuggestedControl>();
            for (int i = 0; i < suggestion.Controls.Count; i++)
                if (service.Find(suggestion.Controls[i].Id) is { } record)
                    members.Add(new SuggestedControl(i + 1, record, Distance.FromMetres(suggestion.Distances[i]), SurveyMath.WholeCircleBearing(queryPoint, record.Position)));
            // A group is kept only if all three of its controls are still found in the service. A
            // group that lost a member is dropped whole, never shown as two.
            if (members.Count == 3) Recommendations.Add(new RecommendedGroup(suggestion, members));
        }

        RecommendationNote = Recommendations.Count > 0
            ? "Best: " + Recommendations[0].Suggestion.Explanation + " Review it, change it if you prefer another, then use it."
            : "No family has a suitable group of three controls around this parcel. " + string.Join(" ", recommendation.Rejected) + " Choose controls yourself below, or load a different parcel.";
        OnPropertyChanged(nameof(RecommendationNote));
        // Setting this runs OnSelectedRecommendationChanged, which switches the order, family and
        // Nearest list to the best group. When there is no group it is set to null, and the
        // handler leaves the list alone.
        SelectedRecommendation = Recommendations.FirstOrDefault();
    }

    /// <summary>Accepts or rejects the selected record of the user's own.</summary>
    public void Review(bool accept)
    {
        // Does nothing when no row is selected. The service then raises Changed, which refreshes
        // this screen.
        if (SelectedRow?.Record is { } record) service.Review(record, accept);
    }

    /// <summary>Changing the dataset narrows or widens the list, so the nearest controls are recomputed too.</summary>
    partial void OnDatasetChanged(string value)
    {
        // The records and DatasetCrs both depend on the dataset, so the cached index is invalid.
        // The selections are cleared because they may belong to the old dataset.
        datasetIndex = null;
        SelectedRow = null;
        SelectedRecommendation = null;
        Refresh();
    }

    partial void OnSelectedRecommendationChanged(RecommendedGroup? value)
    {
        if (value is null) return;
        // The order is set before the family on purpose. Setting SelectedOrder runs
        // OnSelectedOrderChanged, which picks a family of its own. The next line then overrides
        // that pick with the recommended family.
        if (ControlClassification.OrderOf(value.Suggestion.Family) is { } order) SelectedOrder = order;
        SelectedFamily = value.Suggestion.Family;
        Nearest.Clear();
        // Nearest is refilled last because setting SelectedFamily runs Suggest, which clears
        // Nearest and fills it with a fresh search. The list then shows the recommended group
        // rather than the plain nearest three.
        foreach (SuggestedControl control in value.Controls) Nearest.Add(control);
    }
    partial void OnSearchChanged(string value) => Refresh();
    partial void OnOrderFilterChanged(string value)
    {
        // The previous family may not belong to the new order, so the filter resets. Setting it
        // runs OnFamilyFilterChanged, which refreshes on its own, so the list is refreshed twice
        // here.
        FamilyFilter = All;
        OnPropertyChanged(nameof(FamilyChoices));
        Refresh();
    }
    partial void OnFamilyFilterChanged(string value) => Refresh();
    partial void OnStatusFilterChanged(string value) => Refresh();
    partial void OnSelectedRowChanged(ControlRow? value)
    {
        ControlRecord? record = value?.Record;
        Details = record is null ? string.Empty : Describe(record);
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(CanReview));
    }

    partial void OnSelectedOrderChanged(ControlOrder value)
    {
        OnPropertyChanged(nameof(SelectableFamilies));
        // Chooses the family of the new order with the most valid controls in the current dataset,
        // so the search starts on a type that has points. First() throws if the order has no
        // families, so every ControlOrder must map to at least one.
        SelectedFamily = ControlClassification.FamiliesOf(value).OrderByDescending(CountOf).First();
    }

    partial void OnSelectedFamilyChanged(string value)
    {
        OnPropertyChanged(nameof(RuleText));
        Suggest();
    }

    /// <summary>Validates the databases.</summary>
    public IReadOnlyList<string> Validate()
    {
        // The official dataset's rejected labels and the user store's are reported together.
        IReadOnlyList<ControlRecord> records = service.Records;
        // The official store may be absent, in which case only the user store's rejected labels
        // are reported.
        IReadOnlyList<(string Reason, RejectedLabel Label)> officialRejected = service.Official?.Rejected() ?? Array.Empty<(string, RejectedLabel)>();
        IReadOnlyList<(string Reason, RejectedLabel Label)> rejected = [.. officialRejected, .. service.Store.Rejected()];
        var report = new List<string>();
        // With no data, this returns before any counts are built.
        if (!service.HasData) return ["There is no control data to validate."];
        // The dataset's own system: distances are measured within it, whatever project it is used from.
        string crs = service.Crs;

        report.Add($"{records.Count(r => r.IsValid):N0} valid controls in {records.Where(r => r.IsValid).Select(r => r.Family).Distinct().Count()} families.");
        report.Add($"Missing names: {records.Count(r => string.IsNullOrWhiteSpace(r.Name))}");
        report.Add($"Missing or invalid coordinates: {records.Count(r => !r.Position.IsValid)}");
        report.Add($"Same name at different coordinates (held back): {records.Where(r => r.Issue == "Conflict").Select(r => r.NormalizedName).Distinct().Count():N0} names, {records.Count(r => r.Issue == "Conflict"):N0} records");
        report.Add($"Suspicious coordinates (held back): {records.Count(r => r.Issue == "Suspicious")}");
        report.Add($"Rejected after review: {records.Count(r => r.Issue == "Rejected")}");
        // Counts names that occur more than once among valid records, not the records themselves.
        // Three valid records named alike count as 1.
        report.Add($"Duplicate valid records: {records.Where(r => r.IsValid).GroupBy(r => r.NormalizedName).Count(g => g.Count() > 1)}");
        report.Add($"Unclassified labelled points (not controls): {rejected.Count(r => r.Reason == "Unclassified"):N0}");
        report.Add($"Control names with no point (POINT/TEXT mismatch): {rejected.Count(r => r.Reason == "Unmatched"):N0}");
        // An unknown system is still reported by name; only distances across systems are
        // unavailable.
        report.Add(CrsRegistry.Default.Find(crs) is null
            ? $"Coordinate system \"{crs}\" is not one BRIDADEX knows: distances can be measured only within it."
            : $"Coordinate system: {crs}.");
        return report;
    }

    /// <summary>The points in the dataset that were found and left out.</summary>
    public IReadOnlyList<string> Rejected() =>
        (service.Official?.Rejected() ?? Array.Empty<(string Kind, RejectedLabel Label)>()).Concat(service.Store.Rejected())
        .Select(r => string.Create(CultureInfo.InvariantCulture, $"{r.Kind}: \"{r.Label.Text.Replace('\n', ' ')}\"  E {r.Label.Position.Easting:F3}  N {r.Label.Position.Northing:F3}  [{r.Label.Layer}]")).ToList();

    /// <summary>A control's details, for the grid and for the computation record: class, CRS, and where the data came from.</summary>
    public string Describe(ControlRecord r) => Describe(r, parcelCentre(), projectCrs());

    public static string Describe(ControlRecord r, Coordinate? parcel, string projectCrs)
    {
        ArgumentNullException.ThrowIfNull(r);
        var lines = new List<string>
        {
            r.Name,
            "Order: " + ControlClassification.Describe(r.Order),
            "Type: " + r.Family,
            "Easting: " + r.Easting.ToString("F3", CultureInfo.InvariantCulture),
            "Northing: " + r.Northing.ToString("F3", CultureInfo.InvariantCulture),
            "Elevation: " + (r.Elevation is { } z ? z.ToString("F3", CultureInfo.InvariantCulture) : "not given"),
            "CRS: " + r.Crs,
        };
        // Distance and bearing from the parcel are only defined when the two are in the same CRS.
        if (parcel is { } centre && CrsRegistry.Default.AreSame(r.Crs, projectCrs))
        {
            (Bearing onGround, Distance distance) = SurveyMath.Inverse(r.Position, centre);
            // N2 uses the current culture, unlike the invariant coordinates above.
            lines.Add($"Distance to parcel: {distance.Metres:N2} m");
            lines.Add("Bearing to parcel: " + BearingFormatter.ToDms(onGround, 0, CultureInfo.InvariantCulture));
        }
        lines.Add("Dataset: " + (r.IsOfficial ? "Lagos State Official Controls (installed with BRIDADEX, read-only)" : "Your imported data"));
        // The copy count appears only when the record was merged from more than one copy.
        lines.Add($"Source: {r.SourceFile} (layer {r.SourceLayer}, {r.SourceEntityType}{(r.Copies > 1 ? $", {r.Copies} copies" : string.Empty)})");
        // The status line is added only for held-back records.
        if (!r.IsValid) lines.Add("Status: " + new ControlRow(r).Status);
        return string.Join(Environment.NewLine, lines);
    }

    void Notify()
    {
        OnPropertyChanged(nameof(SearchNote));
        OnPropertyChanged(nameof(RuleText));
    }

    /// <summary>
    /// The cast to nullable makes FirstOrDefault return null when no description matches. Without
    /// it, a miss would return the first enum value, so "All" would silently filter by that order.
    /// </summary>
    static ControlOrder? ParseOrder(string text) => Enum.GetValues<ControlOrder>()
        .Cast<ControlOrder?>().FirstOrDefault(o => ControlClassification.Describe(o!.Value) == text);
}
