using DalveDex.CRS.Math;

namespace DalveDex.CRS;

/// <summary>
/// A three-dimensional transformation being applied between two geographic CRS datums.
/// Operates via geocentric coordinates and Helmert/translation parameters.
/// </summary>
public sealed class DatumShift : CoordinateOperation
{
    /// <summary>
    /// Creates a datum shift operation from a datum transformation and direction.
    /// </summary>
    public DatumShift(DatumTransformation transformation, bool inverse)
    {
        ArgumentNullException.ThrowIfNull(transformation);
        // Checking status at construction means a plan never holds a shift that cannot run.
        if (transformation.Status != TransformationStatus.Available)
        {
            throw new InvalidOperationException($"{transformation} is not available for use.");
        }
        this.Transformation = transformation;
        this.IsInverse = inverse;
    }

    /// <summary>The underlying transformation.</summary>
    public DatumTransformation Transformation { get; }
    /// <summary>Whether the transformation is applied in the reverse direction.</summary>
    public bool IsInverse { get; }
    /// <summary>Source datum, honouring direction.</summary>
    public GeodeticDatum From => this.IsInverse ? this.Transformation.TargetDatum : this.Transformation.SourceDatum;
    /// <summary>Target datum, honouring direction.</summary>
    public GeodeticDatum To => this.IsInverse ? this.Transformation.SourceDatum : this.Transformation.TargetDatum;

    /// <inheritdoc />
    public override string Description =>
        $"Datum transformation {From.Name} to {To.Name}: {Transformation.Name} ({Transformation.Id})"
        + (IsInverse ? ", applied in reverse" : string.Empty);

    /// <inheritdoc />
    public override CrsCoordinate Apply(CrsCoordinate c)
    {
        // Height is forced to zero, so the shift acts on the ellipsoid surface only and the
        // computed height is discarded; the input Z is returned unchanged.
        var (gx, gy, gz) = Geocentric.ToGeocentric(From.Ellipsoid, c.X, c.Y, 0.0);
        // With IsInverse, From and To are swapped and Shift undoes the parameters, so one
        // transformation record serves both directions.
        var (sx, sy, sz) = Geocentric.Shift(Transformation.Method, Transformation.Parameters, (gx, gy, gz), IsInverse);
        var (lon, lat, _) = Geocentric.FromGeocentric(To.Ellipsoid, sx, sy, sz);
        return new CrsCoordinate(lon, lat, c.Z);
    }
}
