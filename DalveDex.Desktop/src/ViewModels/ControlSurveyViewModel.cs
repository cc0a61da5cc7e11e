using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Core.Diagnostics;
using DalveDex.Geometry;
using DalveDex.Core.Precision;
using DalveDex.Data.Project;
using DalveDex.Licensing;
using DalveDex.Layout;
using DalveDex.Rendering;
using DalveDex.Survey;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Composes the control survey and key plan on one sheet: the planning
/// workspace behind the control traverse.
/// </summary>
public sealed partial class ControlSurveyViewModel : ObservableObject
{
    /// <summary>The project's precision policy, for the composed plan.</summary>
    private readonly PrecisionPolicy precision;

    /// <summary>The plan's own paper, scale, fonts, borders, scale bar and ink.</summary>
    private readonly PlanSettings? planSettings;

    /// <summary>The project's control stations.</summary>
    private readonly ControlNetwork network;

    /// <summary>The surveyed parcel.</summary>
    private readonly IReadOnlyList<SurveyPoint> parcel;

    /// <summary>True while the constructor restores saved choices.</summary>
    private readonly bool suspend;

    /// <summary>The choice that means no station or point.</summary>
    public const string None = "(none)";

    /// <summary>Where the route is in its life, before the route itself is checked.</summary>
    private RouteState routeState;

    /// <summary>The combination the current proposal came from.</summary>
    private int routeIndex;

    /// <summary>True while an edited route or swapped ends are applied as one state.</summary>
    private bool applyingEdit;

    /// <summary>True while Generate pairs the exit station with the entry station.</summary>
    private bool suspendExitClear;

    /// <summary>The designation of the exit tie.</summary>
    [ObservableProperty] private LegDesignation exitDesignation = LegDesignation.Calculated;

    [ObservableProperty] private bool separateReturnPegNames;

    [ObservableProperty] private string exitLabel = string.Empty;

    public IReadOnlyList<string> ParcelPointIds =>
        [.. parcel.Select(static p => p.Id)];

    public IReadOnlyList<string> EntryChoices => [.. TraverseOrder];

    [ObservableProperty] private bool observationArcs = true;

    [ObservableProperty] private string pegPrefix = "NL";

    [ObservableProperty] private string pegStart = "1";

    [ObservableProperty] private bool showCal = true;

    [ObservableProperty] private string tieLabel = string.Empty;

    [ObservableProperty] private string selectedScale = "Automatic";

    /// <summary>The chosen paper name.</summary>
    [ObservableProperty] private string selectedPaper = "A4";

    [ObservableProperty] private PageOrientation selectedOrientation;

    [ObservableProperty] private bool showBearings = true;

    [ObservableProperty] private bool showDistances = true;

    [ObservableProperty] private bool showStationLabels = true;

    [ObservableProperty] private bool showCoordinates = true;

    [ObservableProperty] private bool showNorthArrow = true;

    /// <summary>The key plan's optional scale inset on a composed map sheet.</summary>
    [ObservableProperty] private bool showKeyPlanOnMainPlan = true;

    [ObservableProperty] private bool automaticTextHeight = true;

    [ObservableProperty] private string customTextHeight = "24";

    [ObservableProperty] private string knownSymbol = "Survey control";

    [ObservableProperty] private string traverseSymbol = "Traverse station";

    [ObservableProperty] private CoordinateTieStyle calloutStyle;

    public const int MaximumRoutes = 40;

    /// <summary>The proposed inbound pegs, control station to entry point.</summary>
    private List<Coordinate> route = new();

    /// <summary>The proposed outbound pegs, exit point to exit station.</summary>
    private List<Coordinate> exitRoute = new();

    private List<string> routeNames = new();

    private List<string> exitRouteNames = new();

    private List<Coordinate> originalRoute = new();

    private List<Coordinate> originalExitRoute = new();

    /// <summary>The user's label placements, by annotation key.</summary>
    private Dictionary<string, double[]> annotationOffsets = new();

    /// <summary>The user's station symbol placements, by station id.</summary>
    private Dictionary<string, double[]> stationDisplayOffsets = new();

    /// <summary>The plan composer, created on first draw.</summary>
    private SurveyPlanViewModel? composer;

    private readonly ReentryGuard rebuildGuard = new("Control survey rebuild", 8);

    public const string InitialBearing = "I.B";

    public const string PointOfOrigin = "P.O";

    /// <summary>'Automatic' and the key plan's candidate scales.</summary>
    public static IReadOnlyList<string> ScaleChoices { get; } =
        [ "Automatic", .. KeyPlanContent.CandidateScales.Select(static d => "1:" + d.ToString(CultureInfo.InvariantCulture)) ];

    public static IReadOnlyList<string> PaperNames { get; } =
        [.. PaperSize.Offered.Select(static p => p.Name)];

    public static IReadOnlyList<PageOrientation> Orientations { get; } =
        [ PageOrientation.Portrait, PageOrientation.Landscape ];

    public static IReadOnlyList<string> Symbols => ControlSymbols.Names;

    public static IReadOnlyList<LegDesignation> Designations { get; } =
        [ LegDesignation.Calculated, LegDesignation.Observed ];

    public static IReadOnlyList<string> Observations => LegNote.Observations;

    /// <summary>Saved notes per leg key ( user text across refreshes ).</summary>
    private Dictionary<string, LegNote> notes = new();

    /// <summary>Role → family, like the topographic and plan templates' font frames.</summary>
    private Dictionary<PlanFontRole, string> fonts = new();

    /// <summary>No route could be generated.</summary>
    public const string NoRoute =
        "No practical traverse route could be generated under the current constraints.";

    /// <summary>Every valid route has been shown.</summary>
    public const string NoAlternative =
        "No alternative valid traverse route could be generated with the current constraints.";

    /// <summary>
    /// Every station in the project, with the page's choices about each
    /// ( a known station; a callout ). The rows follow the project's own
    /// order; the traverse order below is its own.
    /// </summary>
    public ObservableCollection<ControlStationRow> Stations { get; } = new();

    /// <summary>The traverse order the user has agreed, as station ids.</summary>
    public ObservableCollection<string> TraverseOrder { get; } = new();

    /// <summary>The leg table: one row per chain leg.</summary>
    public ObservableCollection<TraverseLegRow> Legs { get; } = new();

    /// <summary>Every leg, as 'from → to'.</summary>
    public IReadOnlyList<string> ObservationLegChoices =>
        [.. Legs.Select(static r => Describe(r))];

    /// <summary>The located I.B leg, when one has been identified.</summary>
    public string? InitialBearingLeg =>
        Legs.FirstOrDefault(r => Is(r, InitialBearing)) is { } initial ? Describe(initial) : null;

    /// <summary>The located P.O leg, when one has been identified.</summary>
    public string? PointOfOriginLeg =>
        Legs.FirstOrDefault(r => Is(r, PointOfOrigin)) is { } origin ? Describe(origin) : null;

    /// <summary>True when there are legs but neither role has been given.</summary>
    public bool NeedsObservationRoles => Legs.Count >= 2 && InitialBearingLeg is null && PointOfOriginLeg is null;

    public static string Describe(TraverseLegRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row.From + " → " + row.To;
    }

    /// <summary>Save ordinary notes and the sheet's exact I.B/P.O roles together.</summary>
    public void SetObservationRoles(string? initialBearing, string? pointOfOrigin)
    {
        // Two null values are allowed, since clearing both roles is valid. A null I.B with a set
        // P.O is also allowed.
        if (initialBearing is not null && string.Equals(initialBearing, pointOfOrigin, StringComparison.Ordinal))
        {
            throw new ArgumentException("The I.B and the P.O must be different observations.", nameof(pointOfOrigin));
        }
        foreach (var row in Legs)
        {
            var description = Describe(row);
            // An explicit choice wins. A leg that held the old I.B or P.O but was not chosen again
            // loses it, so each role sits on at most one leg.
            var observation = description == initialBearing
                ? InitialBearing
                : description == pointOfOrigin ? PointOfOrigin
                : Is(row, InitialBearing) || Is(row, PointOfOrigin) ? string.Empty
                : row.Observation?.Trim() ?? string.Empty;
            // Notes are keyed by leg ends, so the roles survive the rebuild below, which recreates
            // the leg rows.
            notes[ControlTraverse.Key(row.From, row.To)] = new LegNote(row.Designation, row.Label ?? string.Empty, observation);
        }
        Rebuild();
    }

    private static bool Is(TraverseLegRow row, string role)
    {
        // Dots, case and spacing are ignored, so "IB", "i.b" and "I.B" all count as the I.B role.
        return string.Equals(
            row.Observation?.Trim().Replace(".", string.Empty, StringComparison.Ordinal),
            role.Replace(".", string.Empty, StringComparison.Ordinal),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every derived command text depends on these observation roles.</summary>
    private void ObservationRolesChanged()
    {
        OnPropertyChanged(nameof(ObservationLegChoices));
        OnPropertyChanged(nameof(InitialBearingLeg));
        OnPropertyChanged(nameof(PointOfOriginLeg));
        OnPropertyChanged(nameof(NeedsObservationRoles));
    }

    /// <summary>The project's coordinate system, for the composed plan.</summary>
    public string CoordinateSystem { get; }

    /// <summary>The nearest known station to the parcel, as the suggestion.</summary>
    public string? NearestStation { get; private set; }

    public string NearestText { get; private set; } = string.Empty;

    /// <summary>The tie line readout.</summary>
    public string TieText { get; private set; } = string.Empty;

    /// <summary>Why the plan cannot be proposed, when it cannot.</summary>
    public string Problem { get; private set; } = string.Empty;

    public bool HasProblem => Problem.Length > 0;

    /// <summary>The key plan built from the current choices.</summary>
    public KeyPlanContent? KeyPlan { get; private set; }

    /// <summary>Where the rendered key plan placed its annotations.</summary>
    public KeyPlanAnnotationSink Placements { get; } = new();

    /// <summary>The Generate choice's readout: what was chosen, and what it cost.</summary>
    public string RouteText { get; private set; } = string.Empty;

    /// <summary>Why generation produced a route ( or why it could not ).</summary>
    public string RouteMessage { get; private set; } = string.Empty;

    /// <summary>The selected entry station ( null until the user chooses one ).</summary>
    [ObservableProperty]
    private string? selectedEntryStation;

    /// <summary>The parcel point where the traverse enters the land.</summary>
    [ObservableProperty]
    private string? selectedParcelReference;

    /// <summary>Exit station changes clear the outbound route, and Generate adds the return run.</summary>
    [ObservableProperty]
    private string selectedExitStation = "(none)";

    /// <summary>The parcel point where a chosen outbound route meets the boundary again.</summary>
    [ObservableProperty]
    private string selectedExitPoint = "(none)";

    /// <summary>The designation of the tie line.</summary>
    [ObservableProperty]
    private LegDesignation tieDesignation = LegDesignation.Calculated;

    /// <summary>Where the route is in its life ( nothing / generated / the user's edit ).</summary>
    public RouteState RouteState => HasRoute ? routeState : RouteState.None;

    /// <summary>The route's state in words, for the Design pane.</summary>
    public string RouteStateText =>
        RouteState == RouteState.ManuallyEdited ? "Route status: Manually edited"
            : RouteState == RouteState.Generated ? "Route status: Generated"
            : string.Empty;

    /// <summary>Reset to the generated route swaps the whole route back in.</summary>
    public bool CanResetRoute => routeState == RouteState.ManuallyEdited && (originalRoute.Count > 0 || originalExitRoute.Count > 0);

    /// <summary>Whether the generated peg numbers may change.</summary>
    public bool CanChangePegNumbering => RouteState != RouteState.ManuallyEdited;

    public void ResetToGeneratedRoute()
    {
        if (!CanResetRoute)
        {
            return;
        }
        // The generated routes are copied, so a later edit does not change the saved originals.
        route = [.. originalRoute];
        exitRoute = [.. originalExitRoute];
        // Manual names are dropped, so the generated pegs are named afresh.
        routeNames = new();
        exitRouteNames = new();
        routeState = RouteState.Generated;
        RouteMessage = string.Empty;
        Rebuild();
        OnPropertyChanged(nameof(RouteState));
        OnPropertyChanged(nameof(CanChangePegNumbering));
        OnPropertyChanged(nameof(RouteStateText));
        OnPropertyChanged(nameof(CanResetRoute));
    }

    /// <summary>'(none)' when the route should end at the tie entry.</summary>
    public IReadOnlyList<string> ExitStationChoices
    {
        get
        {
            var choices = new List<string> { None };
            choices.AddRange(TraverseOrder);
            return choices;
        }
    }

    /// <summary>'(none)' until the user chooses the exit point; then Generate returns to the boundary here.</summary>
    public IReadOnlyList<string> ExitPointChoices
    {
        get
        {
            var choices = new List<string> { None };
            choices.AddRange(ParcelPointIds);
            return choices;
        }
    }

    /// <summary>True once a route or exit leg is on the plan.</summary>
    public bool HasRoute => route.Count > 0 || exitRoute.Count > 0;

    /// <summary>The proposed inbound pegs ( empty until generated ).</summary>
    public IReadOnlyList<Coordinate> InboundRoute => route;

    /// <summary>The proposed outbound pegs ( empty unless an exit is chosen ).</summary>
    public IReadOnlyList<Coordinate> OutboundRoute => exitRoute;

    /// <summary>The layered document, or null until something can be drawn.</summary>
    public PlanDocument? Document { get; private set; }

    private IReadOnlyList<ProposedRoute> candidates = Array.Empty<ProposedRoute>();

    private IReadOnlyList<ProposedRoute> outboundCandidates = Array.Empty<ProposedRoute>();

    /// <summary>The readout's summary: scale, paper, feasibility, overlaps.</summary>
    public string SheetSummary { get; private set; } = string.Empty;

    public ControlSurveyViewModel(ControlNetwork network, IReadOnlyList<SurveyPoint> parcel,
        string coordinateSystem, PrecisionPolicy precision, ControlSurveySettings? saved = null, PlanSettings? planSettings = null)
    {
        LicenseGate.Demand(LicensedFeature.ControlSurvey);
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(parcel);
        ArgumentNullException.ThrowIfNull(precision);
        this.network = network;
        this.parcel = parcel;
        this.precision = precision;
        this.planSettings = planSettings;
        CoordinateSystem = coordinateSystem;
        // Every property assignment until the end of the constructor skips the rebuild and the
        // route clearing. The single rebuild below draws the result.
        suspend = true;
        RefreshStations();
        if (saved is not null)
        {
            Apply(saved);
        }
        else
        {
            foreach (var station in Stations)
            {
                TraverseOrder.Add(station.Id);
            }
            // Without saved settings, the first parcel point is the entry point by default. An
            // empty parcel leaves it null.
            SelectedParcelReference = parcel.Count > 0 ? parcel[0].Id : null;
        }
        suspend = false;
        Rebuild();
    }

    /// <summary>
    /// Propose a route from the entry station to the entry point ( and, when
    /// chosen, on to the exit ), with legs short enough to measure.
    /// A proposal, never a survey record; regenerate for another.
    /// </summary>
    public void GenerateTraverse()
    {
        var refusal = Validate();
        if (refusal is not null)
        {
            ClearGenerated(refusal);
            return;
        }
        // An exit point with no exit station would produce no outbound candidates. Generate
        // therefore returns to the entry station. The flag stops ChangeExit from clearing the
        // route that this pairing is about to build.
        if (SelectedExitPoint != None && SelectedExitStation == None
            && SelectedEntryStation is { } pairedStation)
        {
            suspendExitClear = true;
            SelectedExitStation = pairedStation;
            suspendExitClear = false;
        }
        candidates = Candidates();
        outboundCandidates = OutboundCandidates();
        routeIndex = 0;
        var wanted = SelectedExitPoint != None && SelectedExitStation != None;
        // The check is a local function because candidates and outboundCandidates are recomputed
        // after the swap below. Possible() must read the current lists each time.
        bool Possible() => candidates.Count > 0 && (!wanted || outboundCandidates.Count > 0);
        // The reason is taken from the original orientation, before any swap. After a failed swap
        // the ends are restored, so the message still describes the user's own entry point.
        var reason = Possible() ? string.Empty : WhyNoRoute();
        var index = Possible() ? NextClean(0) : -1;
        var direction = string.Empty;
        if (wanted)
        {
            // Try the parcel ends the other way round; keep the swap only when it
            // finds a clean route with fewer pegs ( or one where there was none ).
            var entryName = SelectedParcelReference!;
            if (entryName is not null && SelectedExitPoint != entryName)
            {
                // int.MaxValue stands in for "no clean route" so that any clean swapped route wins
                // the comparison.
                var pegCount = index >= 0 ? Pegs(index) : int.MaxValue;
                var exitPointName = SelectedExitPoint;
                // SwapEnds sets applyingEdit, so the entry and exit change handlers do not wipe
                // state partway through the trial.
                SwapEnds(exitPointName, entryName);
                candidates = Candidates();
                outboundCandidates = OutboundCandidates();
                var swapped = Possible() ? NextClean(0) : -1;
                // The swap is kept only when it is strictly better. On a tie in peg count, the
                // user's own orientation stays.
                if (swapped >= 0 && Pegs(swapped) < pegCount)
                {
                    index = swapped;
                    direction = $"The traverse enters at {exitPointName} and leaves by {entryName}: that way it runs clockwise (true north) " +
                        (pegCount == int.MaxValue ? "without crossing itself." : "with fewer pegs.");
                }
                else
                {
                    // This undoes the trial swap and recomputes both candidate lists, so that the
                    // index found earlier refers to the user's orientation again.
                    SwapEnds(entryName, exitPointName);
                    candidates = Candidates();
                    outboundCandidates = OutboundCandidates();
                }
            }
        }
        if (index < 0)
        {
            ClearGenerated("No practical traverse route could be generated under the current constraints. " +
                (reason.Length > 0 ? reason : "No route runs clockwise (true north) without crossing itself from the chosen entry and exit; choose other parcel points or another control."));
            return;
        }
        routeIndex = index;
        UseCandidate(direction);
    }

    /// <summary>The combination's peg count ( inbound + outbound ), for the orientation comparison.</summary>
    private int Pegs(int index)
    {
        var (inbound, outbound) = Combination(index);
        return inbound.Count + outbound.Count;
    }

    /// <summary>Swap the entry and exit parcel pair.</summary>
    private void SwapEnds(string entryPoint, string exitPoint)
    {
        // The previous value is saved and restored rather than set to false, because SwapEnds may
        // run while an edit is already being applied.
        var wasApplying = applyingEdit;
        applyingEdit = true;
        try
        {
            SelectedParcelReference = entryPoint;
            SelectedExitPoint = exitPoint;
        }
        finally
        {
            applyingEdit = wasApplying;
        }
    }

    /// <summary>Offer the next valid alternative combination.</summary>
    public void RegenerateRoute()
    {
        var refusal = Validate();
        if (refusal is not null)
        {
            RouteMessage = refusal;
            OnPropertyChanged(nameof(RouteMessage));
            return;
        }
        candidates = Candidates();
        outboundCandidates = OutboundCandidates();
        // With one combination or none, there is nothing else to offer, and NextClean would only
        // find the current route again.
        if (Combinations <= 1)
        {
            RouteMessage = NoAlternative;
            OnPropertyChanged(nameof(RouteMessage));
            return;
        }
        // The search starts just after the current route and wraps around, so repeated calls cycle
        // through the clean combinations in turn.
        var next = NextClean((routeIndex + 1) % Combinations);
        // Returning -1 means nothing is clean. Returning the current index means it is the only
        // clean one.
        if (next < 0 || next == routeIndex)
        {
            RouteMessage = NoAlternative;
            OnPropertyChanged(nameof(RouteMessage));
            return;
        }
        routeIndex = next;
        UseCandidate(string.Empty);
    }

    /// <summary>Remove the proposed traverse; identified stations remain.</summary>
    public void ClearRoute()
    {
        ClearGenerated(string.Empty);
    }

    /// <summary>The project's control network ( for checks and snapping ).</summary>
    public ControlNetwork Network => network;

    /// <summary>The surveyed parcel points ( boundary anchors ).</summary>
    public IReadOnlyList<SurveyPoint> Parcel => parcel;

    /// <summary>
    /// Restore the user's edited route ( loaded from the project ), wholly in
    /// memory until Save: the route, its station and exit names, the state, and
    /// the entry/exit choices it was made from.
    /// </summary>
    public void ApplyEditedRoute(ControlSurveySettings edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        applyingEdit = true;
        try
        {
            route = [.. edited.GeneratedRoute.Where(static p => p.Length >= 2)
                .Select(static p => new Coordinate(p[0], p[1]))];
            exitRoute = [.. edited.GeneratedExitRoute.Where(static p => p.Length >= 2)
                .Select(static p => new Coordinate(p[0], p[1]))];
            routeNames = [.. edited.GeneratedRouteNames];
            exitRouteNames = [.. edited.GeneratedExitRouteNames];
            // Any status other than "ManuallyEdited" is treated as generated when pegs are
            // present, and as nothing otherwise.
            routeState = edited.RouteStatus == "ManuallyEdited" ? RouteState.ManuallyEdited
                : (route.Count + exitRoute.Count) > 0 ? RouteState.Generated : RouteState.None;
            // A choice is assigned only when it differs from the current one, to avoid a needless
            // change notification and rebuild. While applyingEdit is set, ChangeEntry and
            // ChangeExit keep the restored routes.
            if (edited.ParcelReference is { } point && point != SelectedParcelReference)
            {
                SelectedParcelReference = point;
            }
            if (edited.ExitParcelPoint is { } exit && exit != SelectedExitPoint)
            {
                SelectedExitPoint = exit;
            }
        }
        finally
        {
            // This resets to false and does not restore the previous value, unlike SwapEnds.
            applyingEdit = false;
        }
        // One rebuild runs after all the fields are set, so the plan never shows half of the
        // restored edit.
        Rebuild();
        OnPropertyChanged(nameof(RouteState));
        OnPropertyChanged(nameof(CanChangePegNumbering));
        OnPropertyChanged(nameof(RouteStateText));
        OnPropertyChanged(nameof(CanResetRoute));
    }

    /// <summary>The combinations the current choices offer ( entries × exits ).</summary>
    private int Combinations => Math.Min(MaximumRoutes, candidates.Count * Math.Max(1, outboundCandidates.Count + (outboundCandidates.Count > 0 ? 1 : 0)));

    /// <summary>
    /// The inbound pegs walked back from the exit point to the exit station,
    /// when the exit station is the entry station and that run is valid under
    /// the leg limit; null otherwise.
    /// </summary>
    private List<Coordinate>? Retrace(List<Coordinate> inbound)
    {
        // A retrace is offered only when the route returns to the control station it started from.
        // Different stations need a generated outbound run.
        if (SelectedExitStation != SelectedEntryStation)
        {
            return null;
        }
        var exitPoint = parcel.FirstOrDefault(p => p.Id == SelectedExitPoint);
        if (exitPoint is null || network.Find(SelectedExitStation!) is not { } exitStation)
        {
            return null;
        }
        // The inbound pegs run from station to entry, so reversing them gives the order from the
        // exit side back to the station.
        var reversed = Enumerable.Reverse(inbound).ToList();
        // The run is checked with both of its end anchors, exit point first and exit station last.
        // Only the reversed pegs between them are returned as the outbound route.
        var exitRouteGeometry = new List<Coordinate> { exitPoint.Position };
        exitRouteGeometry.AddRange(reversed);
        exitRouteGeometry.Add(exitStation.Position);
        var polygon = new List<Coordinate>();
        polygon.AddRange(parcel.Select(static p => p.Position));
        // The leg limit is the one used throughout this page, given to the generators and to
        // Validate alike, so a retrace cannot pass here and fail elsewhere.
        if (!TraverseRouteGenerator.IsValid([.. exitRouteGeometry], polygon, TraverseRouteGenerator.MaximumLegMetres))
        {
            return null;
        }
        return reversed;
    }

    /// <summary>The current outbound choice's index ( 0 is the retrace ).</summary>
    private int OutIndex()
    {
        if (outboundCandidates.Count == 0 || candidates.Count == 0)
        {
            return 0;
        }
        // Combination( index ) cycles the inbound candidates first, so the
        // outbound choice is the index divided by the inbound count.
        return (routeIndex / candidates.Count) % (outboundCandidates.Count + 1);
    }

    /// <summary>Clear the proposal and say why ( empty message clears the frame ).</summary>
    private void ClearGenerated(string message)
    {
        route = new();
        exitRoute = new();
        routeNames = new();
        exitRouteNames = new();
        routeState = RouteState.None;
        candidates = Array.Empty<ProposedRoute>();
        outboundCandidates = Array.Empty<ProposedRoute>();
        RouteText = string.Empty;
        RouteMessage = message;
        Rebuild();
    }

    /// <summary>The sheet's own refusal; null when generation may run.</summary>
    private string? Validate()
    {
        if (SelectedEntryStation is null || network.Find(SelectedEntryStation) is null)
        {
            return "Choose the control station the traverse starts from.";
        }
        if (parcel.All(p => p.Id != SelectedParcelReference))
        {
            return "Choose the entry point: the parcel point where the traverse enters the land.";
        }
        if (SelectedExitPoint != None && SelectedExitPoint == SelectedParcelReference)
        {
            return "The exit point must be a different parcel point from the entry point.";
        }
        return null;
    }

    /// <summary>The parcel, anchor and limits as plain geometry, then the candidates.</summary>
    private IReadOnlyList<ProposedRoute> Candidates()
    {
        if (SelectedEntryStation is null || network.Find(SelectedEntryStation) is not { } anchor
            || parcel.FirstOrDefault(p => p.Id == SelectedParcelReference) is not { } point)
        {
            return Array.Empty<ProposedRoute>();
        }
        var from = anchor.Position;
        var to = point.Position;
        var polygon = new List<Coordinate>();
        polygon.AddRange(parcel.Select(static p => p.Position));
        return TraverseRouteGenerator.Candidates(from, to, [.. polygon], TraverseRouteGenerator.MaximumLegMetres);
    }

    /// <summary>Why no route could be generated, in words.</summary>
    private string WhyNoRoute()
    {
        if (SelectedEntryStation is null || network.Find(SelectedEntryStation) is not { } anchor
            || parcel.FirstOrDefault(p => p.Id == SelectedParcelReference) is not { } point)
        {
            return string.Empty;
        }
        var apart = SurveyMath.HorizontalDistance(anchor.Position, point.Position).Metres;
        // Pegs are the legs minus one. With 8 km at 400 m per leg that is 20 legs, so 19 pegs,
        // which is within the limit of 100.
        var needed = TraverseRouteGenerator.FewestLegs(apart, TraverseRouteGenerator.MaximumLegMetres) - 1;
        return needed <= TraverseRouteGenerator.MaximumPegs
            ? "Every route tried would cross the parcel or have an invalid leg."
            : $"{anchor.Id} is {apart:N0} m from {point.Id}: legs under {TraverseRouteGenerator.MaximumLegMetres:0} m would need at least {needed} pegs (the limit is 100). Choose a closer control, or check that the control and the parcel are on the same coordinate system.";
    }

    /// <summary>
    /// The outbound chooser: routes from the parcel point where the traverse
    /// meets the boundary again to the exit station ( a different point from the entry ).
    /// </summary>
    private IReadOnlyList<ProposedRoute> OutboundCandidates()
    {
        if (SelectedExitStation == None || network.Find(SelectedExitStation) is not { } anchor
            || parcel.FirstOrDefault(p => p.Id == SelectedExitPoint) is not { } point || SelectedExitPoint == SelectedParcelReference)
        {
            return Array.Empty<ProposedRoute>();
        }
        var from = point.Position;
        var to = anchor.Position;
        var polygon = new List<Coordinate>();
        polygon.AddRange(parcel.Select(static p => p.Position));
        return TraverseRouteGenerator.OutboundCandidates(from, to, [.. polygon], TraverseRouteGenerator.MaximumLegMetres);
    }

    /// <summary>The inbound and outbound runs of one combination.</summary>
    private (List<Coordinate> Inbound, List<Coordinate> Outbound) Combination(int index)
    {
        // The inbound choice cycles fastest. Example: with 3 inbound candidates, indexes 0, 1 and
        // 2 take inbound 0, 1 and 2, and index 3 takes inbound 0 again with the next outbound
        // slot.
        var entryIndex = candidates.Count > 0 ? index % candidates.Count : 0;
        // The outbound slot is 0 for the retrace and k for outbound candidate k − 1. It stays 0
        // when either list is empty, so the division by candidates.Count never runs on zero.
        var exitIndex = outboundCandidates.Count == 0 || candidates.Count == 0
            ? 0 : (index / candidates.Count) % (outboundCandidates.Count + 1);
        var inbound = candidates.Count > 0 ? [.. candidates[entryIndex].Stations] : new List<Coordinate>();
        var retrace = Retrace(inbound);
        // Slot 0 falls back to outbound candidate 0 when no retrace is valid. So with a single
        // outbound candidate, slots 0 and 1 can give the same outbound run.
        var outbound = outboundCandidates.Count == 0
            ? new List<Coordinate>()
            : exitIndex == 0 && retrace is not null
                ? retrace
                : [.. outboundCandidates[Math.Max(0, exitIndex - 1) % outboundCandidates.Count].Stations];
        return (inbound, outbound);
    }

    /// <summary>True when the combination crosses itself or runs anticlockwise.</summary>
    private bool Rejected(int index)
    {
        var (inbound, outbound) = Combination(index);
        // When any station or point cannot be found, the combination is not rejected. This
        // includes an exit point or exit station of "(none)", so an inbound-only route is never
        // checked for crossing or direction here.
        if (SelectedEntryStation is null || network.Find(SelectedEntryStation) is not { } anchor
            || SelectedParcelReference is null || parcel.FirstOrDefault(p => p.Id == SelectedParcelReference) is not { } entry
            || SelectedExitPoint is null || parcel.FirstOrDefault(p => p.Id == SelectedExitPoint) is not { } exit
            || SelectedExitStation is null || network.Find(SelectedExitStation) is not { } exitAnchor)
        {
            return false;
        }
        var route = new ControlRoute
        {
            EntryControl = new RouteStation(anchor.Id, anchor.Position),
            Inbound = [.. inbound.Select(static (c, i) => new RoutePeg("in" + i.ToString(), c))],
            EntryPoint = new RouteStation(entry.Id, entry.Position),
            ExitPoint = new RouteStation(exit.Id, exit.Position),
            Outbound = [.. outbound.Select(static (c, i) => new RoutePeg("out" + i.ToString(), c))],
            ExitControl = new RouteStation(exitAnchor.Id, exitAnchor.Position)
        };
        var report = route.Validate(TraverseRouteGenerator.MaximumLegMetres);
        // Only self-intersection and anticlockwise direction reject a combination. Other failures
        // in the validation report do not.
        return report.SelfIntersects || route.Direction == TraverseDirection.Anticlockwise;
    }

    /// <summary>The first clean combination from `from`, wrapping the choices; -1 when none is clean.</summary>
    private int NextClean(int from)
    {
        // Combinations can be 0 when there are no candidates, so the loop runs at least once and
        // index 0 is still tried. Wrapping past the end restarts at 0, which means a later route
        // can be offered before an earlier one.
        var total = Math.Max(1, Combinations);
        for (var offset = 0; offset < total; offset++)
        {
            // The loop visits every index exactly once whatever the start. RegenerateRoute relies
            // on this: getting routeIndex back means no other combination is clean.
            var index = (from + offset) % total;
            if (!Rejected(index))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>Put the proposal on the sheet and publish where it is.</summary>
    private void UseCandidate(string message)
    {
        var (inbound, outbound) = Combination(routeIndex);
        route = inbound;
        exitRoute = outbound;
        routeNames = new();
        exitRouteNames = new();
        originalRoute = [.. route];
        originalExitRoute = [.. exitRoute];
        routeState = RouteState.Generated;
        RouteMessage = message;
        Rebuild();
        OnPropertyChanged(nameof(RouteState));
        OnPropertyChanged(nameof(CanChangePegNumbering));
        OnPropertyChanged(nameof(RouteStateText));
        OnPropertyChanged(nameof(CanResetRoute));
    }

    /// <summary>The proposal's readout: which route, its legs, and the calculated disclosure.</summary>
    private void DescribeRoute()
    {
        RouteText = string.Empty;
        // The readout needs the key plan, and either a live inbound route or proposed legs in it.
        // A saved outbound-only route still qualifies through the key plan.
        if (KeyPlan is null || (route.Count == 0 && !KeyPlan.Legs.Any(l => l.IsProposed)))
        {
            return;
        }
        var proposed = KeyPlan!.Legs.Where(l => l.IsProposed).ToList();
        var lengths = string.Join(", ", proposed.Select(l => l.Leg.Distance.Metres.ToString("F1", CultureInfo.CurrentCulture)));
        // The outbound description matches Combination: slot 0 with a valid retrace is shown as a
        // retrace, and any other slot maps to outbound candidate slot − 1.
        var outleg = outboundCandidates.Count > 0 && candidates.Count > 0
            ? $"; out: {(OutIndex() == 0 && Retrace(route) is not null
                ? "back along the same pegs"
                : outboundCandidates[Math.Max(0, (OutIndex() - 1)) % outboundCandidates.Count].Description)}" : string.Empty;
        // Once the candidates are cleared, as after a load, the route index has no candidate list
        // behind it, so the readout says it is a saved route.
        var described = candidates.Count == 0 ? "Saved route"
            : $"Route {routeIndex + 1} of {Combinations} (in: {candidates[routeIndex % candidates.Count].Description}{outleg})";
        RouteText = described +
            $": {route.Count + exitRoute.Count} proposed peg(s); legs {lengths} m, every one under {TraverseRouteGenerator.MaximumLegMetres:0} m. " +
            "PROPOSED: calculated geometry, not observed. Replace with observed stations when you have them.";
    }

    /// <summary>Changing the exit nominates no safe replacement; clear rather than invent.</summary>
    private void ChangeExit()
    {
        // A change from the constructor, from Generate's pairing or from an applied edit keeps the
        // outbound route. Only a direct user change clears it.
        if (!suspend && !suspendExitClear && !applyingEdit)
        {
            exitRoute = new();
            outboundCandidates = Array.Empty<ProposedRoute>();
        }
        Rebuild();
    }

    /// <summary>Role → family, empty until the user sets one.</summary>
    public IReadOnlyDictionary<PlanFontRole, string> Fonts => fonts;

    public bool IsCustomTextHeight => !AutomaticTextHeight;

    /// <summary>
    /// True once the user has positioned a label, or a restored project
    /// carried such a placement.
    /// </summary>
    public bool HasManualAnnotations => annotationOffsets.Count > 0;

    /// <summary>Whether the user moved a station's symbol or annotation placement.</summary>
    public bool HasManualStationOffsets => stationDisplayOffsets.Count > 0;

    /// <summary>
    /// Rebuild the station rows from the project, keeping each station's
    /// ticks, and take new stations into the traverse order.
    /// </summary>
    public void RefreshStations()
    {
        // Ticks are captured by id before the rows are rebuilt, so a refresh keeps them for
        // stations that still exist.
        var known = new HashSet<string>(Stations.Where(static s => s.IsKnown).Select(static s => s.Id));
        var shown = new HashSet<string>(Stations.Where(static s => s.Callout).Select(static s => s.Id));
        foreach (var station in Stations)
        {
            // Handlers are detached from the old rows so that discarded rows do not keep
            // rebuilding the plan.
            station.PropertyChanged -= OnRowChanged;
        }
        Stations.Clear();
        foreach (var point in network.Points)
        {
            var row = new ControlStationRow(point) { IsKnown = known.Contains(point.Id), Callout = shown.Contains(point.Id) };
            row.PropertyChanged += OnRowChanged;
            Stations.Add(row);
        }
        // While suspend is set, new stations are not added. Apply's saved order then decides the
        // order, including leaving stations out.
        foreach (var id in network.Points.Select(static p => p.Id)
            .Where(id => !TraverseOrder.Contains(id) && !suspend).ToList())
        {
            TraverseOrder.Add(id);
        }
        Rebuild();
    }

    /// <summary>Reorder a traverse station ( up ).</summary>
    public void MoveUp(string id) => Move(id, -1);

    /// <summary>Reorder a traverse station ( down ).</summary>
    public void MoveDown(string id) => Move(id, 1);

    /// <summary>Leave a station out of the traverse ( it stays ticked for the plan ).</summary>
    public void RemoveFromTraverse(string id)
    {
        if (TraverseOrder.Remove(id))
        {
            Rebuild();
        }
    }

    /// <summary>Take a station into the traverse.</summary>
    public void AddToTraverse(string id)
    {
        if (!TraverseOrder.Contains(id) && network.Contains(id))
        {
            TraverseOrder.Add(id);
            Rebuild();
        }
    }

    /// <summary>Accept the suggested entry station ( the suggestion stays shown ).</summary>
    public void UseNearest()
    {
        if (NearestStation is { } nearest)
        {
            SelectedEntryStation = nearest;
        }
    }

    /// <summary>Save an edited designation or text for one leg.</summary>
    public void UpdateLegNote(TraverseLegRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The plan rebuilds, but the table keeps its rows while the user types.
        notes[ControlTraverse.Key(row.From, row.To)] =
            new LegNote(row.Designation, row.Label ?? string.Empty, row.Observation?.Trim() ?? string.Empty);
        Rebuild(keepLegRows: true);
    }

    /// <summary>Take the whole font map from the page's frame.</summary>
    public void SetFonts(IReadOnlyDictionary<PlanFontRole, string> chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        fonts = chosen.ToDictionary(static kv => kv.Key, static kv => kv.Value);
        Rebuild();
    }

    /// <summary>These choices as the settings saved in the project.</summary>
    public ControlSurveySettings ToSettings() => new()
    {
        KnownStations = [.. Stations.Where(static s => s.IsKnown).Select(static s => s.Id)],
        TraverseOrder = [.. TraverseOrder],
        LegNotes = notes.Select(static kv =>
        {
            // ControlTraverse.Key must join the ends with '→' for this split to recover them. A
            // key without one saves an empty To.
            var (legKey, _) = kv;
            var ends = legKey.Split('→');
            return new LegNoteRecord(ends[0], ends.Length > 1 ? ends[1] : string.Empty, kv.Value.Designation.ToString(), kv.Value.Label, kv.Value.Observation);
        }).ToList(),
        EntryStation = SelectedEntryStation,
        ParcelReference = SelectedParcelReference,
        TieDesignation = TieDesignation.ToString(),
        TieLabel = TieLabel,
        ExitParcelPoint = SelectedExitPoint == None ? null : SelectedExitPoint,
        ExitStation = SelectedExitStation == None ? null : SelectedExitStation,
        ExitDesignation = ExitDesignation.ToString(),
        ExitLabel = ExitLabel,
        GeneratedRoute = route.Select(static c => new[] { c.Easting, c.Northing }).ToList(),
        GeneratedExitRoute = exitRoute.Select(static c => new[] { c.Easting, c.Northing }).ToList(),
        GeneratedRouteNames = routeNames.Count == route.Count ? routeNames.ToArray() : Array.Empty<string>(),
        GeneratedExitRouteNames = exitRouteNames.Count == exitRoute.Count ? exitRouteNames.ToArray() : Array.Empty<string>(),
        OriginalRoute = originalRoute.Select(static c => new[] { c.Easting, c.Northing }).ToList(),
        OriginalExitRoute = originalExitRoute.Select(static c => new[] { c.Easting, c.Northing }).ToList(),
        PegPrefix = string.IsNullOrWhiteSpace(PegPrefix) ? "NL" : PegPrefix.Trim(),
        PegStart = int.TryParse(PegStart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var starting) && starting >= 0 ? starting : 1,
        SeparateReturnPegNames = SeparateReturnPegNames,
        ShowCal = ShowCal,
        RouteIndex = routeIndex,
        RouteStatus = !HasRoute ? string.Empty : routeState == RouteState.ManuallyEdited ? "ManuallyEdited" : "Proposed",
        ObservationArcs = ObservationArcs,
        Scale = SelectedScale,
        Paper = SelectedPaper,
        Orientation = SelectedOrientation.ToString(),
        TextHeight = AutomaticTextHeight ? null : ParseDouble(CustomTextHeight),
        ShowBearings = ShowBearings,
        ShowDistances = ShowDistances,
        ShowStationLabels = ShowStationLabels,
        ShowCoordinates = ShowCoordinates,
        ShowNorthArrow = ShowNorthArrow,
        ShowKeyPlanOnMainPlan = ShowKeyPlanOnMainPlan,
        Callouts = [.. Stations.Where(static s => s.Callout).Select(static s => s.Id)],
        CalloutStyle = CalloutStyle.ToString(),
        KnownSymbol = KnownSymbol,
        TraverseSymbol = TraverseSymbol,
        Fonts = fonts.ToDictionary(static kv => kv.Key.ToString(), static kv => kv.Value),
        AnnotationOffsets = new Dictionary<string, double[]>(annotationOffsets),
        StationDisplayOffsets = new Dictionary<string, double[]>(stationDisplayOffsets)
    };

    /// <summary>Save ( or clear ) the user's placement for one label.</summary>
    public void SetAnnotationOffset(string key, double[] offset)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (offset is not null && offset.Length >= 2
            && double.IsFinite(offset[0]) && double.IsFinite(offset[1]))
        {
            // Leader-edit offsets keep every element. A plain offset is cut to its first two
            // elements, so extra values are not stored.
            annotationOffsets[key] = ControlLeaderEdit.Read(offset) is not null
                ? offset.ToArray() : new[] { offset[0], offset[1] };
        }
        else
        {
            annotationOffsets.Remove(key);
        }
        Rebuild();
        OnPropertyChanged(nameof(HasManualAnnotations));
    }

    /// <summary>One saved label placement, when there is one.</summary>
    public double[]? AnnotationOffset(string key)
        => annotationOffsets.TryGetValue(key, out var offset) ? offset : null;

    /// <summary>Every saved label placement ( for the project record ).</summary>
    public IReadOnlyDictionary<string, double[]> AnnotationOffsets
        => new Dictionary<string, double[]>(annotationOffsets);

    /// <summary>Restore ( or clear ) the user's placements from a saved project.</summary>
    public void RestoreAnnotationOffsets(IReadOnlyDictionary<string, double[]> offsets)
    {
        ArgumentNullException.ThrowIfNull(offsets);
        // Restored entries are not checked for length or finite values, unlike
        // SetAnnotationOffset. Apply, by contrast, filters out entries shorter than two.
        annotationOffsets = offsets.ToDictionary(static kv => kv.Key, static kv => kv.Value);
        Rebuild();
        OnPropertyChanged(nameof(HasManualAnnotations));
    }

    /// <summary>Remove every user label placement.</summary>
    public void ResetAnnotationLayout()
    {
        annotationOffsets.Clear();
        Rebuild();
        OnPropertyChanged(nameof(HasManualAnnotations));
    }

    /// <summary>
    /// The user's station positioning: a dragged station symbol keeps its
    /// offset from the station's position.
    /// </summary>
    public void SetStationDisplayOffset(string stationId, double[]? offset)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stationId);
        if (offset is not null && offset.Length >= 2
            && double.IsFinite(offset[0]) && double.IsFinite(offset[1]))
        {
            stationDisplayOffsets[stationId] = [offset[0], offset[1]];
        }
        else
        {
            stationDisplayOffsets.Remove(stationId);
        }
        Rebuild();
        OnPropertyChanged(nameof(HasManualStationOffsets));
    }

    /// <summary>One saved station placement, when there is one.</summary>
    public double[]? StationDisplayOffset(string stationId) =>
        stationDisplayOffsets.TryGetValue(stationId, out var offset) ? offset : null;

    /// <summary>Every saved station placement ( for the project record ).</summary>
    public IReadOnlyDictionary<string, double[]> StationDisplayOffsets =>
        new Dictionary<string, double[]>(stationDisplayOffsets);

    /// <summary>Restore ( or clear ) the user's station placements from a project.</summary>
    public void RestoreStationDisplayOffsets(IReadOnlyDictionary<string, double[]> offsets)
    {
        ArgumentNullException.ThrowIfNull(offsets);
        stationDisplayOffsets = offsets.ToDictionary(static kv => kv.Key, static kv => kv.Value);
        Rebuild();
        OnPropertyChanged(nameof(HasManualStationOffsets));
    }

    /// <summary>Every station returns to its own position.</summary>
    public void ResetStationDisplayOffsets()
    {
        // When nothing has moved, the early return skips a needless rebuild and notification.
        if (stationDisplayOffsets.Count == 0)
        {
            return;
        }
        stationDisplayOffsets.Clear();
        Rebuild();
        OnPropertyChanged(nameof(HasManualStationOffsets));
    }

    /// <summary>
    /// The key plan from saved choices and evidence: the tie, the route named
    /// from the entry station, the restored designations and text.
    /// </summary>
    public static KeyPlanContent? BuildKeyPlan(ControlSurveySettings settings,
        ControlNetwork network, IReadOnlyList<SurveyPoint> parcel)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(parcel);
        // Without stations or a traverse order there is no key plan. RebuildCore then reports that
        // there is nothing to draw.
        if (network.IsEmpty || settings.TraverseOrder.Count == 0)
        {
            return null;
        }
        // The saved leg notes, keyed by leg.
        var restored = settings.LegNotes.ToDictionary(static n => ControlTraverse.Key(n.From, n.To),
            static n => LegNote.FromStored(n.Designation, n.Label, n.Observation));
        // The tie and exit notes.
        var tieNote = LegNote.FromStored(settings.TieDesignation, settings.TieLabel, null);
        var exitNote = LegNote.FromStored(settings.ExitDesignation, settings.ExitLabel, null);
        var spec = new KeyPlanSpec
        {
            KnownIds = settings.KnownStations,
            Order = settings.TraverseOrder,
            Notes = restored,
            EntryStation = settings.EntryStation,
            EntryPoint = settings.ParcelReference,
            EntryNote = tieNote,
            ExitPoint = settings.ExitParcelPoint,
            ExitStation = settings.ExitStation,
            ExitNote = exitNote,
            ProposedRoute = settings.GeneratedRoute.Count > 0
                ? settings.GeneratedRoute.Where(static p => p.Length >= 2)
                    .Select(static p => new Coordinate(p[0], p[1])).ToList()
                : null,
            // Route names survive only with the edited route; a generated proposal
            // is named afresh.
            ProposedRouteNames = string.Equals(settings.RouteStatus, "ManuallyEdited", StringComparison.OrdinalIgnoreCase)
                ? settings.GeneratedRouteNames : Array.Empty<string>(),
            ProposedExitRouteNames = string.Equals(settings.RouteStatus, "ManuallyEdited", StringComparison.OrdinalIgnoreCase)
                ? settings.GeneratedExitRouteNames : Array.Empty<string>(),
            ProposedExitRoute = settings.GeneratedExitRoute.Count > 0
                ? settings.GeneratedExitRoute.Where(static p => p.Length >= 2)
                    .Select(static p => new Coordinate(p[0], p[1])).ToList()
                : null,
            PegPrefix = settings.PegPrefix,
            PegStart = settings.PegStart,
            SeparateReturnPegNames = settings.SeparateReturnPegNames,
            ShowCal = settings.ShowCal,
            Symbols = (settings.KnownSymbol == "Pillar" ? "Survey control" : settings.KnownSymbol,
                settings.TraverseSymbol),
            StationDisplayOffsets = settings.StationDisplayOffsets
        };
        // The record copy sets its display choices after Create. Create does not see these values.
        return KeyPlanContent.Create(network, parcel, spec) with
        {
            Callouts = settings.Callouts,
            CalloutStyle = Enum.TryParse<CoordinateTieStyle>(settings.CalloutStyle, out var style) ? style : CoordinateTieStyle.Angled,
            AnnotationOffsets = settings.AnnotationOffsets,
            StationDisplayOffsets = settings.StationDisplayOffsets,
            Scale = ParseScale(settings.Scale),
            TextHeightMetres = settings.TextHeight,
            Display = new KeyPlanDisplay
            {
                Bearings = settings.ShowBearings,
                Distances = settings.ShowDistances,
                StationLabels = settings.ShowStationLabels,
                Coordinates = settings.ShowCoordinates,
                NorthArrow = settings.ShowNorthArrow,
                ObservationArcs = settings.ObservationArcs
            }
        };
    }

    /// <summary>An entry change clears the inbound route and its candidates.</summary>
    private void ChangeEntry()
    {
        // Only the inbound side is cleared. The outbound run stays, because it does not start from
        // the entry station.
        if (!suspend && !applyingEdit)
        {
            route = new();
            candidates = Array.Empty<ProposedRoute>();
            RouteText = string.Empty;
            RouteMessage = string.Empty;
        }
        Rebuild();
    }

    /// <summary>The offered callout styles.</summary>
    public static IReadOnlyList<CoordinateTieStyle> CalloutStyles { get; } = Enum.GetValues<CoordinateTieStyle>();

    /// <summary>Restore the user's choices ( checked again against the project ).</summary>
    private void Apply(ControlSurveySettings s)
    {
        foreach (var station in Stations)
        {
            station.IsKnown = s.KnownStations.Contains(station.Id);
            station.Callout = s.Callouts.Contains(station.Id);
        }
        TraverseOrder.Clear();
        // Saved stations that are no longer in the network are dropped from the order.
        foreach (var id in s.TraverseOrder.Where(network.Contains))
        {
            TraverseOrder.Add(id);
        }
        notes = s.LegNotes.ToDictionary(static n => ControlTraverse.Key(n.From, n.To),
            static n => LegNote.FromStored(n.Designation, n.Label, n.Observation));
        // The entry station is restored without a check against the network. Validate refuses it
        // later if it is missing.
        SelectedEntryStation = s.EntryStation;
        // The saved reference, or the first parcel point, is the default.
        SelectedParcelReference = s.ParcelReference ?? (parcel.Count > 0 ? parcel[0].Id : null);
        TieDesignation = Enum.TryParse(s.TieDesignation, out LegDesignation tie) ? tie : LegDesignation.Calculated;
        // The label goes through LegNote.FromStored, the same reading that BuildKeyPlan uses. This
        // keeps the shown label and the drawn label in step.
        TieLabel = LegNote.FromStored(s.TieDesignation, s.TieLabel, null).Label;
        SelectedExitPoint = s.ExitParcelPoint ?? None;
        SelectedExitStation = s.ExitStation ?? None;
        ExitDesignation = Enum.TryParse(s.ExitDesignation, out LegDesignation exit) ? exit : LegDesignation.Calculated;
        ExitLabel = LegNote.FromStored(s.ExitDesignation, s.ExitLabel, null).Label;
        ObservationArcs = s.ObservationArcs;
        route = s.GeneratedRoute.Where(static p => p.Length >= 2).Select(static p => new Coordinate(p[0], p[1])).ToList();
        exitRoute = s.GeneratedExitRoute.Where(static p => p.Length >= 2).Select(static p => new Coordinate(p[0], p[1])).ToList();
        routeNames = [.. s.GeneratedRouteNames];
        exitRouteNames = [.. s.GeneratedExitRouteNames];
        originalRoute = s.OriginalRoute.Where(static p => p.Length >= 2).Select(static p => new Coordinate(p[0], p[1])).ToList();
        originalExitRoute = s.OriginalExitRoute.Where(static p => p.Length >= 2).Select(static p => new Coordinate(p[0], p[1])).ToList();
        routeState = s.RouteStatus == "ManuallyEdited" ? RouteState.ManuallyEdited
            : route.Count > 0 || exitRoute.Count > 0 ? RouteState.Generated : RouteState.None;
        PegPrefix = s.PegPrefix;
        PegStart = s.PegStart.ToString(CultureInfo.InvariantCulture);
        SeparateReturnPegNames = s.SeparateReturnPegNames;
        ShowCal = s.ShowCal;
        // The index is restored while the candidate lists are empty. The next Regenerate rebuilds
        // them, and the modulo in NextClean keeps any stale index in range.
        routeIndex = s.RouteIndex;
        SelectedScale = s.Scale;
        SelectedPaper = s.Paper;
        SelectedOrientation = Enum.TryParse(s.Orientation, out PageOrientation orientation) ? orientation : PageOrientation.Portrait;
        AutomaticTextHeight = s.TextHeight is null;
        CustomTextHeight = s.TextHeight?.ToString(CultureInfo.InvariantCulture) ?? CustomTextHeight;
        ShowBearings = s.ShowBearings;
        ShowDistances = s.ShowDistances;
        ShowStationLabels = s.ShowStationLabels;
        ShowCoordinates = s.ShowCoordinates;
        ShowNorthArrow = s.ShowNorthArrow;
        ShowKeyPlanOnMainPlan = s.ShowKeyPlanOnMainPlan;
        CalloutStyle = Enum.TryParse(s.CalloutStyle, out CoordinateTieStyle callouts) ? callouts : CoordinateTieStyle.Angled;
        annotationOffsets = s.AnnotationOffsets
            .Where(static kv => kv.Value.Length >= 2).ToDictionary(static kv => kv.Key, static kv => kv.Value);
        stationDisplayOffsets = s.StationDisplayOffsets
            .Where(static kv => kv.Value.Length >= 2).ToDictionary(static kv => kv.Key, static kv => kv.Value);
        KnownSymbol = s.KnownSymbol == "Pillar" ? "Survey control" : s.KnownSymbol;
        TraverseSymbol = s.TraverseSymbol;
        // Font roles this version does not recognise are skipped rather than failing the load.
        fonts = s.Fonts.Where(static kv => Enum.TryParse<PlanFontRole>(kv.Key, out _))
            .ToDictionary(static kv => Enum.Parse<PlanFontRole>(kv.Key), static kv => kv.Value);
    }

    /// <summary>A station row's tick or callout tick changed: the plan is rebuilt.</summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e) => Rebuild();

    /// <summary>Move a traverse station by a step.</summary>
    private void Move(string id, int by)
    {
        var at = TraverseOrder.IndexOf(id);
        var to = at + by;
        // A move past either end is ignored.
        if (at >= 0 && to >= 0 && to < TraverseOrder.Count)
        {
            TraverseOrder.Move(at, to);
            Rebuild();
        }
    }

    /// <summary>Rebuild the plan, once at a time ( a re-entered rebuild is skipped ).</summary>
    private void Rebuild(bool keepLegRows = false)
    {
        // A null scope means a rebuild is already running further up the stack. The nested request
        // is dropped, not queued, so the outer rebuild must read its state only after all changes
        // are made.
        using var scope = rebuildGuard.Enter();
        if (scope is null)
        {
            return;
        }
        RebuildCore(keepLegRows);
    }

    private void RebuildCore(bool keepLegRows)
    {
        // The constructor sets suspend while Apply assigns many properties, and each assignment
        // would otherwise trigger a rebuild. The constructor ends with one rebuild.
        if (suspend)
        {
            return;
        }
        // The key plan is built from the same settings record that gets saved, so the screen and a
        // reloaded project draw the same plan.
        var settings = ToSettings();
        var reasons = new List<string>();
        var ticked = settings.KnownStations.Count;
        if (ticked < 3)
        {
            reasons.Add($"Tick at least three known control stations ({ticked} ticked).");
        }
        if (TraverseOrder.Count < 2)
        {
            reasons.Add("The traverse needs at least two stations.");
        }
        // The distances compare the ticked stations when there are three or
        // more, the whole traverse order otherwise.
        IReadOnlyList<string> compareIds = ticked >= 3 ? settings.KnownStations : [.. TraverseOrder];
        var closest = ControlTraverse.NearestToParcel(network, compareIds, parcel);
        NearestStation = closest?.StationId;
        NearestText = closest is null
            ? "No station to compare with the parcel."
            : $"Closest control: {closest.Value.StationId}, {closest.Value.Distance.Metres:F3} m from the parcel boundary. Suggestion only; accept it or choose another.";
        if (SelectedEntryStation is null)
        {
            reasons.Add("Choose the entry station (the station the tie into the parcel leaves from).");
        }
        if (SelectedExitPoint != None && SelectedExitPoint == SelectedParcelReference)
        {
            reasons.Add("The exit point must be a different parcel point from the entry point.");
        }
        var described = BuildKeyPlan(settings, network, parcel);
        // The shared Placements sink is attached, so the renderer reports where annotations went
        // into this page's own collection.
        KeyPlan = described is null ? null : described with { Placements = Placements };
        if (KeyPlan is { } plan)
        {
            var tie = plan.Legs.FirstOrDefault(static l => l.IsTie)?.Leg;
            TieText = tie is null ? string.Empty
                : $"Tie {tie.FromId} → {tie.ToId}: {KeyPlanContent.Format(tie, true).BearingDegrees} {KeyPlanContent.Format(tie, true).BearingMinutes}, {KeyPlanContent.Format(tie, true).DistanceText}" +
                (tie.Note.Designation == LegDesignation.Calculated ? " (calculated from coordinates)" : " (marked observed by you)");
        }
        // While the user types in a leg row, replacing the rows would discard the row being edited
        // and its handler. Notes are saved, but the rows stay.
        if (!keepLegRows)
        {
            Legs.Clear();
            foreach (var leg in KeyPlan?.Legs.Where(static l => l.IsChain) ?? Array.Empty<KeyPlanLeg>())
            {
                var row = new TraverseLegRow(leg);
                // An edit in the row saves its note.
                row.PropertyChanged += (_, _) => UpdateLegNote(row);
                Legs.Add(row);
            }
        }
        // An entry tie longer than the leg limit needs a generated route.
        if (KeyPlan?.Legs.FirstOrDefault(static l => l.IsTie && !l.IsExit && !l.IsProposed) is { } entryTie
            && entryTie.Leg.Distance.Metres > TraverseRouteGenerator.MaximumLegMetres)
        {
            reasons.Add($"The entry tie is {entryTie.Leg.Distance.Metres:F1} m, longer than {TraverseRouteGenerator.MaximumLegMetres:0} m. " +
                "Use Generate traverse to propose a route with shorter legs.");
        }
        // This must run after KeyPlan is set, because the readout lists the key plan's proposed
        // legs.
        DescribeRoute();
        Problem = string.Join(" ", reasons);
        // BuildDocument sets SheetSummary as a side effect, so SheetSummary is notified after this
        // call.
        Document = BuildDocument();
        OnPropertyChanged(nameof(NearestText));
        OnPropertyChanged(nameof(KeyPlan));
        OnPropertyChanged(nameof(TieText));
        OnPropertyChanged(nameof(Problem));
        OnPropertyChanged(nameof(HasProblem));
        OnPropertyChanged(nameof(EntryChoices));
        OnPropertyChanged(nameof(ExitStationChoices));
        OnPropertyChanged(nameof(ExitPointChoices));
        OnPropertyChanged(nameof(RouteText));
        OnPropertyChanged(nameof(RouteMessage));
        OnPropertyChanged(nameof(HasRoute));
        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(SheetSummary));
        ObservationRolesChanged();
    }

    /// <summary>The template frame's refusal, shown beside the generated layout.</summary>
    public string TemplateFitProblem => composer?.TemplateFitProblem ?? string.Empty;

    /// <summary>Compose the proposal through the same engine a survey plan template uses.</summary>
    private PlanDocument? BuildDocument()
    {
        if (KeyPlan is not { HasContent: true } contentPlan || parcel.Count == 0)
        {
            SheetSummary = "Nothing to draw yet: add control stations to the project.";
            return null;
        }
        // The composer is created once and reused. Plan settings or the default template and paper
        // apply only on creation, so later paper changes here do not reach an existing composer.
        if (composer is null)
        {
            composer = new SurveyPlanViewModel(parcel, precision, CoordinateSystem, network);
            if (planSettings is not null)
            {
                composer.Apply(planSettings);
            }
            else
            {
                composer.SelectedTemplate = SurveyPlanTemplate.NigerianChartingPlan;
                composer.SelectedPaperName = SelectedPaper;
            }
        }
        if (fonts.Count > 0)
        {
            composer.SetFonts(fonts);
        }
        composer.InsetScale = contentPlan.Scale is { } scale ? "1:" + scale.Denominator.ToString("0", CultureInfo.InvariantCulture) : "Automatic";
        // The key plan is always placed as an inset on this sheet, whatever ShowKeyPlanOnMainPlan
        // says. That flag is only saved.
        composer.SetKeyPlan(contentPlan, show: false);
        composer.PlanMode = SurveyPlanMode.Control;
        var document = composer.Document;
        // The composer may settle on its own inset, such as a resolved automatic scale. The
        // summary uses that inset when there is one.
        var rendered = composer.EffectiveKeyPlan ?? contentPlan;
        SheetSummary = document is null
            ? "The plan could not be composed."
            : string.Format(CultureInfo.CurrentCulture,
                "{0} {1}: survey plan at {2} with the key plan at {3}.",
                document.Layout.Paper.Name, document.Layout.Orientation.ToString().ToLowerInvariant(),
                document.Layout.Scale.Scale,
                rendered.Scale is { } insetScale ? KeyPlanFrame.ScaleText(insetScale) : "its automatic scale");
        return document;
    }

    /// <summary>'Automatic' or '1:denominator'.</summary>
    private static PlanScale? ParseScale(string choice)
    {
        if (string.IsNullOrWhiteSpace(choice)
            || choice.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // This takes the text after the colon and removes thousands separators, so "1:2,500" gives
        // 2500. Text without a colon is read whole. A non-positive or unparsable value means
        // automatic scale.
        var digits = choice[(choice.IndexOf(':', StringComparison.Ordinal) + 1)..].Replace(",", string.Empty, StringComparison.Ordinal);
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) && denominator > 0d
            ? PlanScale.FromDenominator(denominator) : null;
    }

    /// <summary>The finite positive number a text box holds.</summary>
    private static double? ParseDouble(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0d ? value : null;

    partial void OnSelectedExitStationChanged(string value) => ChangeExit();

    partial void OnSelectedExitPointChanged(string value) => ChangeExit();

    partial void OnExitDesignationChanged(LegDesignation value) => Rebuild();

    partial void OnExitLabelChanged(string value) => Rebuild();

    partial void OnObservationArcsChanged(bool value) => Rebuild();

    partial void OnPegPrefixChanged(string value) => Rebuild();

    partial void OnPegStartChanged(string value) => Rebuild();

    partial void OnSeparateReturnPegNamesChanged(bool value) => Rebuild();

    partial void OnShowCalChanged(bool value) => Rebuild();

    partial void OnSelectedEntryStationChanged(string? value) => ChangeEntry();

    partial void OnSelectedParcelReferenceChanged(string? value) => ChangeEntry();

    partial void OnTieDesignationChanged(LegDesignation value) => Rebuild();

    partial void OnTieLabelChanged(string value) => Rebuild();

    partial void OnSelectedScaleChanged(string value) => Rebuild();

    partial void OnSelectedPaperChanged(string value) => Rebuild();

    partial void OnSelectedOrientationChanged(PageOrientation value) => Rebuild();

    partial void OnShowBearingsChanged(bool value) => Rebuild();

    partial void OnShowDistancesChanged(bool value) => Rebuild();

    partial void OnShowStationLabelsChanged(bool value) => Rebuild();

    partial void OnShowCoordinatesChanged(bool value) => Rebuild();

    partial void OnShowNorthArrowChanged(bool value) => Rebuild();

    partial void OnAutomaticTextHeightChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCustomTextHeight));
        Rebuild();
    }

    partial void OnCustomTextHeightChanged(string value) => Rebuild();

    partial void OnKnownSymbolChanged(string value) => Rebuild();

    partial void OnTraverseSymbolChanged(string value) => Rebuild();

    partial void OnCalloutStyleChanged(CoordinateTieStyle value) => Rebuild();
}
