namespace DalveDex.CRS;

/// <summary>Carries provenance needed before publishing a transformation.</summary>
/// <param name="ParameterSource">The observation, adjustment, or publication source.</param>
/// <param name="Publication">The authority publication identifier where known.</param>
/// <param name="ExpectedAccuracy">The expected accuracy statement.</param>
/// <param name="Notes">Additional validity or licensing notes.</param>
public sealed record TransformationProvenance(
    string ParameterSource,
    string Publication,
    string ExpectedAccuracy,
    string Notes);

/// <summary>Defines seven-parameter Helmert parameters.</summary>
/// <param name="Tx">Translation X in metres.</param>
/// <param name="Ty">Translation Y in metres.</param>
/// <param name="Tz">Translation Z in metres.</param>
/// <param name="Rx">Rotation X in arc-seconds.</param>
/// <param name="Ry">Rotation Y in arc-seconds.</param>
/// <param name="Rz">Rotation Z in arc-seconds.</param>
/// <param name="ScalePpm">Scale difference in parts per million.</param>
public sealed record HelmertParameters(double Tx, double Ty, double Tz, double Rx = 0, double Ry = 0, double Rz = 0, double ScalePpm = 0);

/// <summary>Describes one directional datum transformation.</summary>
public sealed record DatumTransformation
{
    /// <summary>Gets the transformation identifier.</summary>
    public required string Id { get; init; }
    /// <summary>Gets the display name.</summary>
    public required string Name { get; init; }
    /// <summary>Gets the source datum.</summary>
    public required GeodeticDatum SourceDatum { get; init; }
    /// <summary>Gets the target datum.</summary>
    public required GeodeticDatum TargetDatum { get; init; }
    /// <summary>Gets the method.</summary>
    public required DatumTransformationMethod Method { get; init; }
    /// <summary>Gets the Helmert parameters.</summary>
    public required HelmertParameters Parameters { get; init; }
    /// <summary>Gets parameter-convention text.</summary>
    public string ParameterConvention { get; init; } = string.Empty;
    /// <summary>Gets coordinate units.</summary>
    public string Units { get; init; } = "metre";
    /// <summary>Gets expected accuracy in metres when quantifiable.</summary>
    public double? AccuracyMetres { get; init; }
    /// <summary>Gets the coordinate domain.</summary>
    public string AreaOfUse { get; init; } = string.Empty;
    /// <summary>Gets publication status.</summary>
    public required TransformationStatus Status { get; init; }
    /// <summary>Gets provenance.</summary>
    public required TransformationProvenance Provenance { get; init; }
    /// <summary>Gets display text.</summary>
    public override string ToString() => $"{Name} ({Id})";
}
