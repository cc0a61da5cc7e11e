using System.Globalization;

namespace DalveDex.Survey.Control;

using DalveDex.Geometry;
using Math = System.Math;

/// <summary>
/// A station on a route: its name, where it stands, and whether it is a peg.
/// </summary>
public sealed record RouteStation(string Name, Coordinate Position, bool IsPeg = false);

/// <summary>The check a single leg of a declared route is required to pass.</summary>
public sealed record RouteLegCheck(
    RouteStation From,
    RouteStation To,
    Bearing Bearing,
    Distance Distance,
    bool UnderLimit,
    bool CrossesCal)
{
    /// <summary>A line for the sheet, in units that are worked in the field.</summary>
    public string Describe(double limitMetres) =>
        string.Create(CultureInfo.InvariantCulture, $"{From.Name} → {To.Name}  {BearingText.Format(Bearing)}  {Distance.Metres:F2} m  ") +
        (UnderLimit
            ? string.Create(CultureInfo.InvariantCulture, $"✓ under {limitMetres:0} m")
            : string.Create(CultureInfo.InvariantCulture, $"✗ exceeds {limitMetres:0} m"));
}

/// <summary>The result of checking a route.</summary>
public sealed record RouteReport(
    IReadOnlyList<RouteLegCheck> Legs,
    bool Connected,
    bool SelfIntersects,
    bool ControlCollision,
    double LimitMetres)
{
    /// <summary>True when every leg is under the limit.</summary>
    public bool AllUnderLimit => Legs.All(l => l.UnderLimit);

    /// <summary>True when any leg meets the CAL.</summary>
    public bool CrossesCal => Legs.Any(l => l.CrossesCal);

    /// <summary>Whether the route runs clockwise on the ground (true north).</summary>
    public TraverseDirection Direction { get; init; }

    /// <summary>True when every published test has been passed.</summary>
    public bool IsValid => Legs.Count > 0
                           && Connected
                           && AllUnderLimit
                           && !CrossesCal
                           && !SelfIntersects
                           && !ControlCollision
                           && Direction != TraverseDirection.Anticlockwise;

    /// <summary>The longest leg, because that is what a crew is warned about.</summary>
    public double LongestMetres => Legs.Count == 0 ? 0d : Legs.Max(l => l.Distance.Metres);

    /// <summary>The result as lines for the sheet, in units that are worked in the field.</summary>
    public IReadOnlyList<string> Lines =>
    [
        IsValid ? "Route valid:" : "Route invalid:",
        Connected ? "✓ all legs connected" : "✗ the route does not connect",
        AllUnderLimit
            ? string.Create(CultureInfo.InvariantCulture, $"✓ all legs < {LimitMetres:0} m")
            : string.Create(CultureInfo.InvariantCulture, $"✗ a leg is {LimitMetres:0} m or more"),
        .. Legs.Where(l => !l.UnderLimit).Select(l =>
            string.Create(CultureInfo.InvariantCulture, $"✗ {l.From.Name} → {l.To.Name} = {l.Distance.Metres:F2} m, exceeds {LimitMetres:0} m")),
        CrossesCal ? "✗ a leg crosses the CAL" : "✓ no CAL crossing",
        ControlCollision ? "✗ a peg stands on a station" : "✓ no control collision",
        SelfIntersects ? "✗ the route crosses itself" : "✓ no self-intersection",
        Direction switch
        {
            TraverseDirection.Clockwise => "✓ runs clockwise (true north)",
            TraverseDirection.Anticlockwise => "✗ runs anticlockwise; a traverse must run clockwise (true north)",
            _ => "✓ open tie (no loop to orient)"
        }
    ];
}

/// <summary>Formatting of bearings for survey books, sheets and tables.</summary>
public static class BearingText
{
    /// <summary>A bearing as whole degrees and minutes.</summary>
    public static string Format(Bearing bearing)
    {
        (int d, int m) = ToMinutes(bearing);
        // Invariant culture keeps the digits fixed whatever the machine's locale is. Minutes are
        // padded to two digits, so 5 prints as 05.
        return string.Create(CultureInfo.InvariantCulture, $"{d}° {m:00}'");
    }

    /// <summary>
    /// A bearing with what was actually observed. When the observer read more precisely than
    /// the line keeps, the difference is worth seeing: the sheet should always say where the
    /// number came from.
    /// </summary>
    public static string Format(Bearing bearing, string? observation)
    {
        // Null, empty or whitespace-only observations add nothing to the line, so these cases
        // print exactly as the plain format does.
        if (string.IsNullOrWhiteSpace(observation))
        {
            return Format(bearing);
        }

        (int d, int m) = ToMinutes(bearing);
        // The observation is only trimmed, never parsed or checked against the bearing. It is
        // placed between the degrees and the rounded minutes as written.
        return string.Create(CultureInfo.InvariantCulture, $"{d}° ({observation.Trim()}) {m:00}'");
    }

    /// <summary>The whole degrees and the minutes within them, rounded to the nearest minute
    /// with halves away from zero.</summary>
    public static (int Degrees, int Minutes) ToMinutes(Bearing bearing)
    {
        // Work in whole minutes: degrees × 60, rounded with halves away from zero, then taken
        // modulo 21600 (360 × 60). Rounding comes before the modulo, so a bearing that rounds up
        // to a full circle wraps to north. For example, 359.995° gives 21599.7, which rounds to
        // 21600 and wraps to 0, so it prints as 0° 00' rather than 360° 00'.
        long totalMinutes = (long)Math.Round(bearing.Degrees * 60d, MidpointRounding.AwayFromZero) % 21600L;
        // Whole degrees come from integer division and the minutes from the remainder, so minutes
        // stay within 0–59 for a non-negative count. For example, 123.456° gives 7407.36, which
        // rounds to 7407 and splits into 123° and 27'.
        return ((int)(totalMinutes / 60L), (int)(totalMinutes % 60L));
    }
}
