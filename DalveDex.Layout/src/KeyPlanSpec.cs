using System;
using System.Collections.Generic;
using DalveDex.Geometry;
using DalveDex.Survey.Control;

namespace DalveDex.Layout;

/// <summary>
/// Inputs that cannot be inferred from a drive log such as the <c>Open.text</c> example.
/// </summary>
/// <param name="KnownIds">Already-positioned points, normally loaded from accepted survey stations in the loop or the registration-controlled alignment.</param>
/// <param name="Order">Explicit publication order when the drive log is sorted chronologically.</param>
/// <param name="Notes">Off-sketch notes by downstream leg, keyed by destination station id.</param>
/// <param name="EntryStation">Station just before the first planned-survey leg.</param>
/// <param name="EntryPoint">Entry point named on the controlling alignment geometry.</param>
/// <param name="EntryNote">Entry-point note. Defaults to the planning-system value, <c>*calc</c>.</param>
/// <param name="ExitPoint">Optional exit point on that controlling alignment.</param>
/// <param name="ExitStation">Optional station after the exit point, when a return leg exists.</param>
/// <param name="ExitNote">Exit-point note. Defaults to the planning-system value, <c>*calc</c>.</param>
/// <param name="ProposedRoute">Exact proposed export path, in order from the entry point to the exit point. Empty means no line is drawn.</param>
/// <param name="ProposedExitRoute">Exact proposed return path, in order from the exit point to its observed station. Empty means no line is drawn.</param>
/// <param name="ProposedRouteNames">Optional names for proposed export stations. Every name needs a coordinate on the proposed path.</param>
/// <param name="ProposedExitRouteNames">Optional names for proposed return stations. Every name needs a coordinate on the proposed path.</param>
/// <param name="PegPrefix">Prefix for proposed open-ended stations after the drawn station.</param>
/// <param name="PegStart">First proposed peg name.</param>
/// <param name="SeparateReturnPegNames">When true, return-leg route names and pegs are labelled as if an additional planning-system leg existed immediately after the aligned entry point.</param>
/// <param name="ShowCal">When false, *calc entry/exit notes are omitted rather than drawn in red.</param>
/// <param name="Symbols">Text symbols for open-ended alignment stations and measured stations.</param>
/// <param name="StationDisplayOffsets">Optional relative display-only offsets, indexed [right, up, normal], applied after all geometry and collision handling.</param>
public sealed record KeyPlanSpec
{
    /// <summary>
    /// Gives every optional setting its planning-system default, so callers set only what differs
    /// through init accessors.
    /// </summary>
    public KeyPlanSpec()
    {
        // Empty collections stand for no pre-positioned points and no explicit order, which leaves
        // the drive log's chronological order in place.
        KnownIds = Array.Empty<string>();
        Order = Array.Empty<string>();
        // Entry and exit notes both default to the calculated note that the ShowCal switch
        // governs.
        EntryNote = LegNote.Calculated;
        ExitNote = LegNote.Calculated;
        // Peg labels join this prefix with a counter, so the first proposed peg here reads NL1.
        PegPrefix = "NL";
        // Numbering starts at one; a caller continuing an earlier run raises this, e.g. 4 gives
        // NL4 next.
        PegStart = 1;
        // Defaults to true, so calculated entry and exit notes are drawn unless a caller opts out.
        ShowCal = true;
        // The first item labels open-ended alignment stations and the second labels measured
        // stations; the tuple names give that order.
        Symbols = ("Survey control", "Traverse station");
    }

    public IReadOnlyCollection<string> KnownIds { get; init; }

    public IReadOnlyList<string> Order { get; init; }

    public IReadOnlyDictionary<string, LegNote> Notes { get; init; }

    public string? EntryStation { get; init; }

    public string? EntryPoint { get; init; }

    public LegNote EntryNote { get; init; }

    public string? ExitPoint { get; init; }

    public string? ExitStation { get; init; }

    public LegNote ExitNote { get; init; }

    /// <summary>
    /// Coordinates are used in their given order, entry point to exit point; an empty list draws no
    /// line.
    /// </summary>
    public IReadOnlyList<Coordinate> ProposedRoute { get; init; }

    public IReadOnlyList<Coordinate> ProposedExitRoute { get; init; }

    /// <summary>
    /// Each name must match a coordinate on the proposed path, so this list should be no longer
    /// than ProposedRoute.
    /// </summary>
    public IReadOnlyList<string> ProposedRouteNames { get; init; }

    public IReadOnlyList<string> ProposedExitRouteNames { get; init; }

    public string PegPrefix { get; init; }

    public int PegStart { get; init; }

    public bool SeparateReturnPegNames { get; init; }

    public bool ShowCal { get; init; }

    /// <summary>
    /// Replacing the tuple through an initializer swaps both symbols together.
    /// </summary>
    public (string Control, string Station) Symbols { get; init; }

    /// <summary>
    /// Each array is read as right, up, normal; the offsets move labels only after geometry and
    /// collision handling, so positions are unchanged.
    /// </summary>
    public IReadOnlyDictionary<string, double[]> StationDisplayOffsets { get; init; }
}

/// <summary>
/// Display choices for a key plan that has already passed through <see cref="KeyPlanBuilder"/>.
/// These apply to the final plot inputs only; they do not alter the generated geometry.
/// </summary>
public sealed record KeyPlanDisplay
{
    /// <summary>When false, leg bearings are omitted.</summary>
    public bool Bearings { get; init; } = true;

    /// <summary>When false, horizontal leg distances are omitted.</summary>
    public bool Distances { get; init; } = true;

    /// <summary>When false, survey station labels are omitted.</summary>
    public bool StationLabels { get; init; } = true;

    /// <summary>When false, coordinate tick markers are omitted.</summary>
    public bool Coordinates { get; init; } = true;

    /// <summary>When false, the auto-generated north arrow is omitted.</summary>
    public bool NorthArrow { get; init; } = true;

    /// <summary>When false, observation arc markers are omitted.</summary>
    public bool ObservationArcs { get; init; } = true;

    /// <summary>
    /// When true, a close cluster of station labels is drawn at its common position plus one small
    /// shared shoulder, with short leaders back to the stations. The default is false because that
    /// automatic arrangement can obscure survey data.
    /// </summary>
    public bool AutoQleaderCrowdedLabels { get; init; } = false;
}
