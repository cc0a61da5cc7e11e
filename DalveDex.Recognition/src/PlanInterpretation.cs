/*
 * Immutable records carrying the result of reading a plan: text lines, key/value fields,
 * coordinate records and bearing-distance legs, each with a confidence and value source.
 */
namespace DalveDex.Recognition;

public sealed record ExtractedField(string Key, string Label, string Value, double Confidence, ValueSource Source, string Evidence)
{
    /// <summary>
    /// OCR values are always flagged whatever their confidence; other values are flagged below
    /// 0.80, so 0.79 is flagged and 0.80 is not.
    /// </summary>
    public bool NeedsVerification => Source == ValueSource.Ocr || Confidence < 0.80;
}

public sealed record BearingDistance(Geometry.Bearing Bearing, double DistanceMetres, string Evidence, double Confidence, ValueSource Source)
{
    public string? Reading { get; init; }
    public string? FromStation { get; init; }
    public string? ToStation { get; init; }
}

public sealed record RecognisedCoordinate(Data.Import.TextCoordinateRecord Record, double Confidence, ValueSource Source);

public sealed record PlanInterpretation(
    IReadOnlyList<TextLine> Lines,
    IReadOnlyList<ExtractedField> Fields,
    IReadOnlyList<RecognisedCoordinate> Coordinates,
    IReadOnlyList<BearingDistance> Legs);
