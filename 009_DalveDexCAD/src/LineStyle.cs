namespace DalveDex.CAD;

/// <summary>Surveyed <see cref="CadPolyline"/> linetypes.</summary>
public enum LineStyle
{
    /// <summary>
    /// Order matters if values are stored or compared as integers.
    /// </summary>
    Solid,

    Dashed,

    Dotted,

    DashDot,
}
