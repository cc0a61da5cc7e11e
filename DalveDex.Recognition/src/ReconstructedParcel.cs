using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>
/// One parcel reconstructed from an explicit method, carrying the provenance that follows every derived value: <see cref="Method"/> names the
/// reconstruction, <see cref="Confidence"/> is 0 to 1 and quotes no metres, and <see cref="Source"/> is <see cref="ValueSource.Derived"/> so a derived
/// boundary is never presented as measured. <see cref="ClosingErrorMetres"/> is the measured mismatch between what a dimension walk implies and what the
/// parcel's own text stated; a walk that does not close returns with this set and any message saying so, never silently.
/// </summary>
public sealed record ReconstructedParcel(
     IReadOnlyList<SurveyPoint> Points,
     string Method,
     ValueSource Source,
     double Confidence,
     IReadOnlyList<string> Messages,
     double? ClosingErrorMetres,
     double AreaSquareMetres,
     bool? Closes = null);
