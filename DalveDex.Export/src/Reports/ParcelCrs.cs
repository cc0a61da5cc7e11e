/*
 * Resolves a free-text coordinate system name against the default registry and converts projected
 * easting/northing to latitude/longitude. A blank or unknown name keeps its trimmed text, with
 * empty code, datum and zone and no definition, so ToGeographic returns null for it.
 */
using System.Text.RegularExpressions;
using DalveDex.CRS;

namespace DalveDex.Export.Reports;

/// <summary>
/// The parcel's own coordinate reference system, resolved once from its name.
/// </summary>
public sealed record ParcelCrs(string Name, string Code, string Datum, string Zone,
    DalveDex.CRS.CoordinateReferenceSystem? Definition)
{
    public static ParcelCrs From(string? text)
    {
        string name = (text ?? string.Empty).Trim();
        CoordinateReferenceSystem? crs = string.IsNullOrEmpty(name) ? null : CrsRegistry.Default.Find(name);
        if (crs is null) return new ParcelCrs(name, string.Empty, string.Empty, string.Empty, null);

        // The zone is read from the registry's name, not the input. For example, "UTM zone 32 n"
        // captures "32 n", which becomes "32N".
        Match zone = Regex.Match(crs.Name, @"zone\s+(\d+\s*[NS]?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return new ParcelCrs(crs.Name, crs.Code, crs.Datum.Name,
            zone.Success ? zone.Groups[1].Value.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant() : string.Empty,
            crs);
    }

    /// <summary>
    /// A blank name, or "Not set" in any letter case, counts as unset.
    /// </summary>
    public bool IsSet => !string.IsNullOrWhiteSpace(Name) && !Name.Trim().Equals("Not set", StringComparison.OrdinalIgnoreCase);

    public (double Latitude, double Longitude)? ToGeographic(double easting, double northing)
    {
        if (Definition is not { Kind: CrsKind.Projected, Projection: not null } crs) return null;
        CrsCoordinate geo = new InverseProjection(crs).Apply(new CrsCoordinate(easting, northing));
        // The result is swapped to (latitude, longitude) from (X, Y), and any non-finite component
        // yields null.
        return double.IsFinite(geo.X) && double.IsFinite(geo.Y) ? (geo.Y, geo.X) : null;
    }
}
