using DalveDex.CRS;
namespace DalveDex.Data.Crs;
/// <summary>A single applied CRS transformation, stored as a project record.</summary>
public sealed record CrsTransformationRecord(string SourceCrs, string TargetCrs,
    string Transformation, string ParameterSet, string Scope,
    DateTimeOffset AppliedAt, string ApplicationVersion)
{
    /// <summary>The application version that performed the transformation.</summary>
    public const string CurrentApplicationVersion = "0.3.0";

    /// <summary>Build the stored record from a plan and the scope.</summary>
    public static CrsTransformationRecord From(TransformationPlan plan, string scope, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // With no datum transformations the parameter set reads "none (same datum)"; otherwise
        // each step lists its id, translations in metres and method, comma-separated.
        string set = plan.DatumTransformations.Count == 0
            ? "none (same datum)"
            : string.Join(", ", plan.DatumTransformations.Select(
                t => $"{t.Id} (tx {t.Parameters.Tx}, ty {t.Parameters.Ty}, tz {t.Parameters.Tz} m, {t.Method})"));
        // The plan summary is stored as the transformation name, and the version is the constant,
        // not read at run time.
        return new CrsTransformationRecord(plan.SourceName, plan.TargetName, plan.Summary, set, scope, at, CurrentApplicationVersion);
    }
}

/// <summary>One row of the CRS transformation preview (original and transformed E/N).</summary>
public sealed record CrsPreviewRow(string Id, double CurrentEasting, double CurrentNorthing,
    double NewEasting, double NewNorthing);

/// <summary>The control stations of one coordinate reference system, with the plan that reaches the project CRS.</summary>
public sealed record ControlCrsGroup(string SourceCrs, IReadOnlyList<DalveDex.Survey.Control.ControlPoint> Stations,
    TransformationPlan Plan);
