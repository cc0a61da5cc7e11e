using System.IO;
using System.Windows;
using DalveDex.CAD;
using DalveDex.Survey;

namespace DalveDex.Desktop.Views;

/// <summary>
/// The source the parcel import callback reads from.
/// </summary>
public enum ParcelImportKind { Text, File, Cad, Canvas, GeoProject }

/// <summary>App-supplied import callback returning the same staged traverse
/// shape exposed by DalveDex's File > Open Parcel.</summary>
public delegate IReadOnlyList<ImportedParcel> ParcelImporter(
    Window owner, ParcelImportKind kind, string? coordinateSystem);

/// <summary>One parcel brought in by an import: where it came from, its CRS and its points.</summary>
public sealed record ImportedParcel(string SourceName, string CoordinateSystem, IReadOnlyList<SurveyPoint> Points);
