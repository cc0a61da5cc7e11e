namespace DalveDex.CRS;

/// <summary>
/// A planned sequence of <see cref="CoordinateOperation"/>s that transforms coordinates
/// from a source <see cref="CoordinateReferenceSystem"/> to a target one, routed via a geographic datum.
/// </summary>
public sealed class TransformationPlan
{
    private readonly List<CoordinateOperation> steps;

    private TransformationPlan(string sourceName, string targetName, CoordinateReferenceSystem source,
        CoordinateReferenceSystem target, List<CoordinateOperation> steps, string? unavailableReason)
    {
        this.SourceName = sourceName;
        this.TargetName = targetName;
        this.Source = source;
        this.Target = target;
        this.steps = steps;
        this.UnavailableReason = unavailableReason;
    }

    /// <summary>Name of the source CRS as given to the engine.</summary>
    public string SourceName { get; }
    /// <summary>Name of the target CRS as given to the engine.</summary>
    public string TargetName { get; }
    /// <summary>Resolved source reference system.</summary>
    public CoordinateReferenceSystem Source { get; }
    /// <summary>Resolved target reference system.</summary>
    public CoordinateReferenceSystem Target { get; }
    /// <summary>False when no route could be planned, e.g. no known datum transformation.</summary>
    public bool IsAvailable => UnavailableReason == null;
    /// <summary>Human-readable reason the plan is unavailable; otherwise null.</summary>
    public string? UnavailableReason { get; }
    /// <summary>The ordered operations, in application order.</summary>
    public IReadOnlyList<CoordinateOperation> Steps => steps;

    /// <summary>The datum transformations used by the plan (empty for a same-datum conversion).</summary>
    public IReadOnlyList<DatumTransformation> DatumTransformations =>
        [.. steps.OfType<DatumShift>().Select(s => s.Transformation)];

    /// <summary>Largest datum transformation accuracy in metres, if known; null when no datum shift is used.</summary>
    public double? AccuracyMetres =>
        DatumTransformations.Count == 0 ? (double?)null : DatumTransformations.Max(t => t.AccuracyMetres ?? double.NaN);

    /// <summary>Human-readable summary of the plan, including method and accuracy.</summary>
    public string Summary
    {
        get
        {
            if (IsAvailable)
            {
                return DatumTransformations.Count == 0
                    ? "Same datum: projection change only (exact)."
                    : string.Join("; ", DatumTransformations.Select(t =>
                        $"{t.Name} ({t.Id})" + (t.AccuracyMetres is double a ? $", accuracy about {a:0.#} m" : string.Empty)));
            }
            return UnavailableReason!;
        }
    }

    /// <summary>Transforms a single coordinate tuple through every step in order.</summary>
    public CrsCoordinate Transform(CrsCoordinate c)
    {
        // An unavailable plan has no steps, so without this check it would return the input
        // unchanged as if it had been converted.
        if (!IsAvailable)
        {
            throw new InvalidOperationException(UnavailableReason);
        }
        // Steps run in list order; each step expects the coordinate kind left by the one before,
        // for example inverse projection, then datum shift, then forward projection.
        foreach (var step in steps)
        {
            c = step.Apply(c);
        }
        return c;
    }

    /// <summary>Transforms every coordinate in <paramref name="coordinates"/> in order.</summary>
    public IReadOnlyList<CrsCoordinate> TransformAll(IEnumerable<CrsCoordinate> coordinates)
    {
        ArgumentNullException.ThrowIfNull(coordinates);
        var results = new List<CrsCoordinate>();
        // One failing coordinate throws and no partial results are returned.
        results.AddRange(coordinates.Select(Transform));
        return results.AsReadOnly();
    }

    /// <summary>
    /// Names are taken from the resolved systems here; Unavailable keeps the names as given because
    /// resolution may not have matched them.
    /// </summary>
    internal static TransformationPlan Available(CoordinateReferenceSystem source, CoordinateReferenceSystem target,
        List<CoordinateOperation> steps) =>
        new TransformationPlan(source.Name, target.Name, source, target, steps, null);

    /// <summary>
    /// The empty step list is never run, because Transform throws first.
    /// </summary>
    internal static TransformationPlan Unavailable(string sourceName, string targetName,
        CoordinateReferenceSystem source, CoordinateReferenceSystem target, string reason) =>
        new TransformationPlan(sourceName, targetName, source, target, new List<CoordinateOperation>(), reason);
}
