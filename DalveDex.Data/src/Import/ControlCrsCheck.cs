using DalveDex.CRS;
using DalveDex.Data.Crs;
using DalveDex.Survey.Control;

namespace DalveDex.Data.Import;

/// <summary>
/// What importing a schedule found when the stations' coordinate systems were
/// compared with the project's.
///
/// <para>
/// Importing mismatched stations anyway, onto a project whose stations are in a
/// different CRS, is exactly how a traverse ends up with eastings in two
/// different grids inside one project.
/// </para>
///
/// <para>
/// <see cref="Groups"/> is the same mismatch resolved one step further: a
/// transformation plan for each CRS the new stations declared.
/// </para>
/// </summary>
public sealed record ControlCrsReport(
    string ProjectCoordinateSystem,
    IReadOnlyList<ControlPoint> Mismatched)
{
    public IReadOnlyList<ControlCrsGroup> Groups { get; init; } = Array.Empty<ControlCrsGroup>();

    public bool HasMismatch => Mismatched.Count > 0;

    /// <summary>
    /// Every group has a plan that is available. Transforming <i>all</i> is
    /// then honest: no group is silently refused.
    /// </summary>
    public bool CanTransformAll => HasMismatch
        && Groups.Count > 0
        && Groups.All(g => g.Plan.IsAvailable);

    /// <summary>
    /// A description of the mismatch, with the transformation detail when
    /// there is any.
    /// </summary>
    public string Describe()
    {
        if (!HasMismatch)
        {
            return string.Empty;
        }

        // Lists every mismatched station id, comma separated.
        string ids = string.Join(", ", Mismatched.Select(s => s.Id));
        // Distinct ignores case, so "GDA94" and "gda94" are shown once.
        string found = string.Join(", ", Mismatched.Select(s => s.CoordinateSystem).Distinct(StringComparer.OrdinalIgnoreCase));

        string result = Mismatched.Count == 1
            ? $"Control point {ids} uses:\n\n{found}\n\nProject uses:\n\n{ProjectCoordinateSystem}"
            : $"{Mismatched.Count} control points use a different coordinate system " +
              $"({found}) from this project ({ProjectCoordinateSystem}): {ids}.";

        // Without groups only the mismatch itself is described, with no transformation detail.
        if (Groups.Count == 0)
        {
            return result;
        }

        // With more than one group, a per-group heading says which CRS a
        // message belongs to.
        IEnumerable<string> plans = Groups.Select(g => g.Plan.IsAvailable
            ? $"{(Groups.Count > 1 ? g.SourceCrs + ": " : string.Empty)}Transformation available.\n{g.Plan.Summary}"
            : (Groups.Count > 1 ? g.SourceCrs + ": " : string.Empty) + g.Plan.UnavailableReason);

        return result + "\n\n" + string.Join("\n", plans);
    }
}

public static class ControlCrsCheck
{
    public static ControlCrsReport Check(
        IReadOnlyList<ControlPoint> stations, string projectCoordinateSystem)
    {
        ArgumentNullException.ThrowIfNull(stations);

        CrsRegistry registry = CrsRegistry.Default;

        // A blank project CRS is treated as "Not set", matching the project default, so the
        // comparison never runs against an empty name.
        string project = string.IsNullOrWhiteSpace(projectCoordinateSystem)
            ? "Not set"
            : projectCoordinateSystem;

        // A station counts as mismatched only when neither its own comparison nor the registry
        // sees the two names as the same system.
        List<ControlPoint> mismatched = stations
            .Where(s => !s.AgreesWith(project) && !registry.AreSame(s.CoordinateSystem, project))
            .ToList();

        // Grouped by the canonical name so two spellings of one system do not
        // become two groups a surveyor is asked to act on separately.
        List<ControlCrsGroup> groups = mismatched
            .GroupBy(s => registry.Canonical(s.CoordinateSystem), StringComparer.OrdinalIgnoreCase)
            .Select(g => new ControlCrsGroup(
                g.Key,
                [.. g],
                registry.Plan(g.Key, project)))
            .ToList();

        return new ControlCrsReport(project, mismatched) { Groups = groups };
    }
}
