/*
 * Immutable composite plan settings: parcels, sheet size and orientation, and title text, each
 * with a default.
 */
namespace DalveDex.Data.Project;

public sealed record CompositeSessionSettings
{
    public IReadOnlyList<CompositeParcelRecord> Parcels { get; init; } = [];
    public string Paper { get; init; } = "A3";
    public bool Landscape { get; init; } = true;
    /// <summary>
    /// 420 by 297 matches A3 landscape in millimetres, like the Paper and Landscape defaults.
    /// </summary>
    public double CustomWidth { get; init; } = 420d;
    public double CustomHeight { get; init; } = 297d;
    public int Denominator { get; init; }
    public string Title { get; init; } = "Composite Plan";
    public string Client { get; init; } = string.Empty;
    public string Surveyor { get; init; } = string.Empty;
};
