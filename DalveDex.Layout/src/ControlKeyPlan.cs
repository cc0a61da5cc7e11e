using DalveDex.Core;
using DalveDex.Survey.Control;

namespace DalveDex.Layout;

/// <summary>
/// One survey station on the key plan.
///
/// <para><paramref name="IsKnown"/> is the difference between STATION and POSITION: a station held without coordinates keeps its id and its symbol, but its <paramref name="Position"/> is not a known one.</para>
/// </summary>
public sealed record KeyPlanStation(string Id, Geometry.Coordinate Position, bool IsKnown, string Symbol);

/// <summary>
/// One leg on the key plan. The bearing and distance arrive as TEXT, already formatted, and the bearing arrives SPLIT into two parts.
/// </summary>
public sealed record KeyPlanLeg(TraverseLeg Leg, string BearingDegrees, string BearingMinutes, string DistanceText, bool IsTie)
{
    /// <summary>Whether the leg is a proposed one.</summary>
    public bool IsProposed { get; init; }

    /// <summary>Whether the leg is an exit leg.</summary>
    public bool IsExit { get; init; }

    /// <summary>Whether the leg is a computed (CAL) leg.</summary>
    public bool IsCal { get; init; }

    /// <summary>Whether the leg is a chain leg.</summary>
    public bool IsChain { get; init; }

    /// <summary>
    /// An empty observation means none, so BearingText leaves out the parentheses.
    /// </summary>
    public string Observation { get; init; } = string.Empty;

    /// <summary>The leg's printable bearing: the two bearing parts, with the observation, when there is one, in parentheses between them.</summary>
    public string BearingText => Observation.Length > 0
        ? $"{BearingDegrees} ({Observation}) {BearingMinutes}"
        : BearingDegrees + " " + BearingMinutes;
}

/// <summary>
/// A key-plan annotation as the placer handles it: an axis-aligned box, an anchor, a centre and the leader segments.
/// </summary>
public sealed record KeyPlanAnnotation(
    string Key,
    PageRect Box,
    PagePoint Anchor,
    PagePoint Centre,
    IReadOnlyList<(PagePoint, PagePoint)> Leader)
{
    /// <summary>
    /// The placer sets this; the default of false means no conflict was recorded.
    /// </summary>
    public bool Conflict { get; init; }

    public double Score { get; init; }

    public IReadOnlyList<string> Touches { get; init; } = Array.Empty<string>();

    /// <summary>The styled text behind this mark.</summary>
    public IReadOnlyList<SceneText> Texts { get; init; } = Array.Empty<SceneText>();

    /// <summary>The offset from the anchor once the mark is moved by <paramref name="dx"/>, <paramref name="dy"/>: measured to the centre for a leg or the cal mark, else to the box corner.</summary>
    public double[] OffsetMovedBy(double dx, double dy) =>
        Key.StartsWith("leg:", StringComparison.Ordinal) || Key == "cal"
            ? [Centre.X + dx - Anchor.X, Centre.Y + dy - Anchor.Y]
            : [Box.X + dx - Anchor.X, Box.Y + dy - Anchor.Y];
}

/// <summary>
/// The key plan's recorded annotations; rendering writes them, the page reads them from <c>Items</c> at a click.
/// </summary>
public sealed class KeyPlanAnnotationSink
{
    /// <summary>
    /// Guarded by gate, because rendering writes while the page reads at a click.
    /// </summary>
    private readonly List<KeyPlanAnnotation> items = new();
    private readonly object gate = new();

    /// <summary>A snapshot of the annotations in recording order.</summary>
    public IReadOnlyList<KeyPlanAnnotation> Items
    {
        // A copy is made under the lock, so a caller can enumerate it while a render clears or
        // adds.
        get { lock (gate) return [.. items]; }
    }

    /// <summary>
    /// Drops every recorded annotation for a fresh render.
    /// </summary>
    public void Clear()
    {
        // Only the stored list is emptied; snapshots already taken from Items keep their contents.
        lock (gate)
            items.Clear();
    }

    /// <summary>Records one annotation; a re-add of an existing key REPLACES the stored annotation rather than stacking a duplicate.</summary>
    public void Add(KeyPlanAnnotation annotation)
    {
        lock (gate)
        {
            // Removing before adding moves a re-added key to the end, so it counts as the most
            // recent one for At.
            items.RemoveAll(i => i.Key == annotation.Key);
            // Recording order is kept, and At searches from the end, so a later annotation wins
            // over an earlier one with an overlapping box.
            items.Add(annotation);
        }
    }

    /// <summary>The last recorded annotation whose box holds <paramref name="at"/>.</summary>
    public KeyPlanAnnotation? At(PagePoint at) => Items.LastOrDefault(i => i.Box.Contains(at));
}
