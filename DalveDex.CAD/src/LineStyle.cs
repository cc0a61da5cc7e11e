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

    /// <summary>Longer dashes than <see cref="Dashed"/>, to tell a second dashed kind apart.</summary>
    LongDashed,
}
