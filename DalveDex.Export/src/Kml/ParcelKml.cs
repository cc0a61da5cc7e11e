using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DalveDex.CRS;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Export.Kml;

/// <summary>
/// One parcel, ready to write as a Google Earth document: a polygon around the boundary and a
/// placemark at each beacon corner.
/// </summary>
public static partial class ParcelKml
{
    private const string KmlNamespace = "http://www.opengis.net/kml/2.2";

    /// <summary>The name of the document inside a KMZ archive — Google Earth requires this exact name.</summary>
    public const string KmzEntryName = "doc.kml";

    /// <summary>
    /// Converts the parcel's corners to longitude and latitude and checks that the result is a
    /// sensible region on Earth.
    /// </summary>
    /// <param name="parcel">The parcel, with its boundary corners and the stated coordinate system.</param>
    /// <remarks>
    /// <para>
    /// A KML region must be closed — its first position repeated at the end — and oriented
    /// counter-clockwise; the corners here are reversed if they are not, with a note. A boundary
    /// that crosses itself is reported rather than altered, because the surveyor's order is the
    /// legal record.
    /// </para>
    /// <para>
    /// The area quoted is the project coordinate system's survey area, computed before conversion:
    /// converting to WGS 84 and measuring again would compute a geodesic area, a different quantity,
    /// and it would disagree with every other export in the project.
    /// </para>
    /// </remarks>
    public static (KmlPlan? plan, IReadOnlyList<ExportIssue> issues) Prepare(KmlParcel parcel)
    {
        ArgumentNullException.ThrowIfNull(parcel);
        var issues = new List<ExportIssue>();

        var corners = parcel.Boundary.ToList();

        // A duplicated closing corner is dropped so the count check and the orientation, crossing
        // and area sums see each corner once; RingText adds the closing position back when
        // writing.
        if (corners.Count > 1
            && corners[0].Position.Easting == corners[^1].Position.Easting
            && corners[0].Position.Northing == corners[^1].Position.Northing)
        {
            corners.RemoveAt(corners.Count - 1);
        }

        // Checked after the closing duplicate is removed, so a triangle given as four positions
        // with the last equal to the first still passes.
        if (corners.Count < 3)
            return (null, new[] { new ExportIssue(ExportSeverity.Error, "A parcel needs at least three corners to be exported as KML or KMZ.") });

        // A NaN or infinite corner would pass through the conversion and poison the signed area,
        // so it is rejected before any conversion.
        if (corners.Any(c => !double.IsFinite(c.Position.Easting) || !double.IsFinite(c.Position.Northing)))
            return (null, new[] { new ExportIssue(ExportSeverity.Error, "A corner has a coordinate that is not a number, so the parcel cannot be placed on the globe.") });

        var plan = CrsRegistry.Default.Plan(parcel.CoordinateSystem, "EPSG:4326");

        if (!plan.IsAvailable)
            return (null, new[] { new ExportIssue(ExportSeverity.Error, "The coordinates cannot be converted to latitude and longitude: " + plan.UnavailableReason) });

        var geographic = new List<KmlCorner>();

        foreach (var corner in corners)
        {
            var degrees = plan.Transform(new CrsCoordinate(corner.Position.Easting, corner.Position.Northing, 0));

            // Any one corner outside the longitude and latitude ranges stops the whole export; no
            // partial parcel is written.
            if (!double.IsFinite(degrees.X) || !double.IsFinite(degrees.Y) || degrees.X is < -180 or > 180 || degrees.Y is < -90 or > 90)
            {
                return (null, new[]
                {
                    new ExportIssue(
                        ExportSeverity.Error,
                        $"Point {corner.Id} converts to longitude {degrees.X.ToString("F6", CultureInfo.InvariantCulture)}, " +
                        $"latitude {degrees.Y.ToString("F6", CultureInfo.InvariantCulture)}, which is not a place on Earth. " +
                        "Check the project's coordinate system."),
                });
            }

            geographic.Add(new KmlCorner(corner.Id, degrees.X, degrees.Y));
        }

        // Orientation is judged after conversion, in longitude and latitude, because a projected
        // axis order or flip can reverse it relative to easting and northing.
        if (SignedArea(geographic) < 0)
        {
            // Reversing keeps the same ring of corners, only walked the other way, so corner
            // identifiers stay attached to their positions.
            geographic.Reverse();
            issues.Add(new ExportIssue(ExportSeverity.Information, "The corners were listed clockwise; they are written counter-clockwise, as KML recommends. The parcel is unchanged."));
        }

        // Tested on the converted, already reoriented corners; the order is left as given and only
        // a warning is added.
        if (SelfIntersects(geographic))
            issues.Add(new ExportIssue(ExportSeverity.Warning, "The parcel's boundary crosses itself, so Google Earth may fill it unexpectedly. Check the order of the corners."));

        // The conversion notes travel inside the plan, while the second result is empty, so an
        // empty second list means a plan was produced.
        return (new KmlPlan(
            Name: string.IsNullOrWhiteSpace(parcel.Name) ? "Parcel" : parcel.Name.Trim(),
            SourceCoordinateSystem: CrsRegistry.Default.Canonical(parcel.CoordinateSystem),
            Corners: geographic,
            AreaSquareMetres: new SurveyBoundary(corners).Area.SquareMetres,
            Issues: issues), Array.Empty<ExportIssue>());
    }

    /// <summary>
    /// The KML document, with the parcel polygon closed and a placemark for each corner.
    /// </summary>
    /// <remarks>
    /// The Style is what makes this a document rather than coordinates: a red outline and a translucent
    /// fill, so the parcel is visible when opened on Google Earth.
    /// </remarks>
    public static string BuildKml(KmlPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var builder = new StringBuilder();
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = false,
        };

        // The wrapper makes the XML declaration say UTF-8; a plain StringWriter would make it
        // declare UTF-16.
        using (var stringWriter = new StringWriterWithEncoding(builder, settings.Encoding))
        using (var xml = XmlWriter.Create(stringWriter, settings))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("kml", KmlNamespace);
            xml.WriteStartElement("Document");

            xml.WriteElementString("name", plan.Name);
            xml.WriteElementString("description",
                string.Create(CultureInfo.InvariantCulture,
                    $"Parcel exported from BRIDADEX. Coordinates converted from {plan.SourceCoordinateSystem} to WGS 84. " +
                    $"Area {plan.AreaSquareMetres:F3} square metres (computed in the project coordinate system)."));

            xml.WriteStartElement("Style");
            xml.WriteAttributeString("id", "parcel");
            xml.WriteStartElement("LineStyle");
            // KML colours are aabbggrr, so ff0000e0 is an opaque red outline, not blue.
            xml.WriteElementString("color", "ff0000e0");
            xml.WriteElementString("width", "2");
            xml.WriteEndElement();
            xml.WriteStartElement("PolyStyle");
            // Same red as the outline with alpha 33, so the fill is mostly transparent.
            xml.WriteElementString("color", "330000e0");
            xml.WriteEndElement();
            xml.WriteEndElement();

            xml.WriteStartElement("Placemark");
            xml.WriteElementString("name", plan.Name);
            xml.WriteElementString("styleUrl", "#parcel");

            xml.WriteStartElement("Polygon");
            xml.WriteElementString("tessellate", "1");
            xml.WriteStartElement("outerBoundaryIs");
            xml.WriteStartElement("LinearRing");
            // This is the only outerBoundaryIs coordinates element, and Validate reads the first
            // one it finds, so a second polygon written earlier would be checked instead.
            xml.WriteElementString("coordinates", RingText(plan.Corners));
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();

            xml.WriteEndElement();

            xml.WriteStartElement("Folder");
            xml.WriteElementString("name", "Beacons");

            foreach (var corner in plan.Corners)
            {
                xml.WriteStartElement("Placemark");
                xml.WriteElementString("name", corner.Id);
                xml.WriteStartElement("Point");
                xml.WriteElementString("coordinates", Coordinate(corner));
                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }

        return builder.ToString();
    }

    /// <summary>Writes the document as a plain KML file.</summary>
    public static void WriteKml(KmlPlan plan, string path)
    {
        ArgumentNullException.ThrowIfNull(plan);
        File.WriteAllText(path, BuildKml(plan), new UTF8Encoding(false));
    }

    /// <summary>
    /// Writes the document as a KMZ archive — a zip holding doc.kml — which is the form Google Earth
    /// names when it offers the export.
    /// </summary>
    public static void WriteKmz(KmlPlan plan, string path)
    {
        ArgumentNullException.ThrowIfNull(plan);
        using var stream = File.Create(path);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        var entry = archive.CreateEntry(KmzEntryName, CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(BuildKml(plan));
    }

    /// <summary>
    /// Parses the written file back and checks the polygon against the coordinates that were meant to
    /// be written. The ring is compared value for value: a reviver can reorder a closing position or
    /// silently substitute one corner for another, which a count would not catch.
    /// </summary>
    public static IReadOnlyList<ExportIssue> Validate(string path, KmlPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        try
        {
            string xml;

            // A path ending .kmz.exporting is treated as a KMZ too, so an archive can be checked
            // before it is given its final name.
            if (string.Equals(Path.GetExtension(path), ".kmz", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".kmz.exporting", StringComparison.OrdinalIgnoreCase))
            {
                using var archive = ZipFile.OpenRead(path);
                var entry = archive.GetEntry(KmzEntryName);

                if (entry is null)
                    return new[] { new ExportIssue(ExportSeverity.Error, "The KMZ does not contain doc.kml.") };

                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                xml = reader.ReadToEnd();
            }
            else
            {
                xml = File.ReadAllText(path, Encoding.UTF8);
            }

            var document = XDocument.Parse(xml);
            XNamespace ns = KmlNamespace;

            if (document.Root?.Name != ns + "kml")
                return new[] { new ExportIssue(ExportSeverity.Error, "The file is not a KML document.") };

            var coordinates = document
                .Descendants(ns + "Polygon")
                .Descendants(ns + "outerBoundaryIs")
                .Descendants(ns + "coordinates")
                .FirstOrDefault()?.Value;

            if (coordinates is null)
                return new[] { new ExportIssue(ExportSeverity.Error, "The KML has no parcel polygon.") };

            var ring = new List<(double lon, double lat)>();

            foreach (var token in coordinates.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = token.Split(',');
                if (parts.Length < 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                    || lon is < -180 or > 180 || lat is < -90 or > 90)
                {
                    return new[] { new ExportIssue(ExportSeverity.Error, "The KML has a coordinate that is not a longitude and latitude: " + token) };
                }

                ring.Add((lon, lat));
            }

            // Expects exactly one extra position, the repeated first corner, as RingText writes
            // it.
            if (ring.Count != plan.Corners.Count + 1)
            {
                return new[] { new ExportIssue(ExportSeverity.Error, $"The KML polygon has {ring.Count} positions; expected {plan.Corners.Count + 1} (the corners, then the first again to close it).") };
            }

            // Tuples compare exactly here; both ends come from the same formatted text, so they
            // parse to the same doubles.
            if (ring[0] != ring[^1])
                return new[] { new ExportIssue(ExportSeverity.Error, "The KML polygon is not closed.") };

            for (int i = 0; i < plan.Corners.Count; i++)
            {
                // Values are written with eight decimals, so rounding moves them at most 5e-9;
                // 1e-7 allows for that and still catches a swapped corner.
                if (Math.Abs(ring[i].lon - plan.Corners[i].Longitude) > 1e-7
                    || Math.Abs(ring[i].lat - plan.Corners[i].Latitude) > 1e-7)
                {
                    return new[] { new ExportIssue(ExportSeverity.Error, $"Corner {plan.Corners[i].Id} was not written as intended.") };
                }
            }

            return Array.Empty<ExportIssue>();
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException)
        {
            return new[] { new ExportIssue(ExportSeverity.Error, "The written file could not be read back: " + ex.Message) };
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, since a comma would be read as the
    /// separator between longitude and latitude.
    /// </summary>
    private static string Coordinate(KmlCorner c) =>
        string.Create(CultureInfo.InvariantCulture, $"{c.Longitude:F8},{c.Latitude:F8},0");

    private static string RingText(IReadOnlyList<KmlCorner> corners)
    {
        // KML repeats the first position at the end to close the ring.
        return string.Join(" ", corners.Append(corners[0]).Select(Coordinate));
    }

    /// <summary>Shoelace area in the plan's own (x = longitude, y = latitude) axes: positive is counter-clockwise.</summary>
    private static double SignedArea(List<KmlCorner> c)
    {
        double sum = 0;
        for (int i = 0; i < c.Count; i++)
        {
            var a = c[i];
            // The modulo wraps the last corner to the first, so the closing edge is included
            // without a repeated position.
            var b = c[(i + 1) % c.Count];
            sum += (a.Longitude * b.Latitude) - (b.Longitude * a.Latitude);
        }

        // Example: (0,0), (1,0), (1,1), (0,1) sums to 2, giving +1, counter-clockwise.
        return sum / 2.0;
    }

    /// <summary>Whether any two non-adjacent edges cross — a figure eight that Google Earth draws as it likes.</summary>
    private static bool SelfIntersects(List<KmlCorner> c)
    {
        int n = c.Count;

        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                // Neighbouring edges share a corner, so they always touch and are skipped.
                if (j == i + 1)
                    continue;

                // The first and last edges also share corner 0 through the wrap, so they are
                // skipped too.
                if (i == 0 && j == n - 1)
                    continue;

                if (Cross(c[i], c[(i + 1) % n], c[j], c[(j + 1) % n]))
                    return true;
            }
        }

        return false;
    }

    private static bool Cross(KmlCorner p1, KmlCorner p2, KmlCorner p3, KmlCorner p4)
    {
        static double Orient(KmlCorner a, KmlCorner b, KmlCorner c) =>
            ((b.Longitude - a.Longitude) * (c.Latitude - a.Latitude))
            - ((b.Latitude - a.Latitude) * (c.Longitude - a.Longitude));

        double d1 = Orient(p3, p4, p1);
        double d2 = Orient(p3, p4, p2);
        double d3 = Orient(p1, p2, p3);
        double d4 = Orient(p1, p2, p4);

        // Strict signs mean edges that only touch or lie collinear do not count as crossing.
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>StringWriter normally reports UTF-16, which a declared UTF-8 document must not do.</summary>
    private sealed partial class StringWriterWithEncoding : StringWriter
    {
        public override Encoding Encoding { get; }
    }
}
