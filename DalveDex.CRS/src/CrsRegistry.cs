/*
 * Reads a JSON registry of ellipsoids, datums, coordinate reference systems, zoned UTM templates
 * and datum transformations, and resolves every by-id reference while it reads, so the sections
 * must appear in that dependency order. Lookups such as Find, Search and AreSame compare text
 * after Normalise strips whitespace and underscores and upper-cases it. Plan resolves two systems
 * and builds an ordered list of operations. The list runs from an inverse projection off a
 * projected source, through zero, one or two datum shifts, to a forward projection onto a
 * projected target. Any step that cannot be resolved yields an unavailable plan with a reason
 * instead.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace DalveDex.CRS;

/// <summary>
/// Resolves CRS definitions and plans verified transformations between them.
///
/// The registry is data, assembly-owned and version-controlled - there is no
/// user-editable store and no runtime provider. Transformations
/// that have no entry in the registry produce an <i>unsupported</i> plan;
/// nothing is ever approximated by a default Helmert guess.
/// </summary>
public sealed class CrsRegistry
{
    public const string NotSet = "Not set";
    public const string NoVerifiedTransformation =
        "A verified transformation between these CRS definitions is not currently available in GEO3NEX.";

    /// <summary>
    /// Built on first use of Default from the embedded resource. The default Lazy mode is
    /// thread-safe and runs LoadEmbedded at most once, and an exception it throws is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<CrsRegistry> DefaultRegistry = new(LoadEmbedded);

    private readonly List<CoordinateReferenceSystem> systems;
    private readonly List<DatumTransformation> transformations;

    /// <summary>
    /// Only FromJson calls this. The lists are kept as given, and Systems and Transformations
    /// expose them without copying.
    /// </summary>
    private CrsRegistry(List<CoordinateReferenceSystem> systems, List<DatumTransformation> transformations)
    {
        this.systems = systems;
        this.transformations = transformations;
    }

    public static CrsRegistry Default => DefaultRegistry.Value;

    public IReadOnlyList<CoordinateReferenceSystem> Systems => systems;

    public IReadOnlyList<DatumTransformation> Transformations => transformations;

    public static CrsRegistry FromJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        // JSON comments are skipped. The document is disposed when FromJson returns, so every
        // value is copied out into strings, doubles and objects before then.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var root = document.RootElement;

        // Ids match case-insensitively, and a later entry with a duplicate id silently replaces
        // the earlier one.
        var ellipsoids = new Dictionary<string, Ellipsoid>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in root.GetProperty("ellipsoids").EnumerateArray())
        {
            var ellipsoid = new Ellipsoid(Str(e, "id"), Str(e, "name"), Num(e, "semiMajorAxis"), Num(e, "inverseFlattening"));
            ellipsoids[ellipsoid.Id] = ellipsoid;
        }

        var datums = new Dictionary<string, GeodeticDatum>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in root.GetProperty("datums").EnumerateArray())
        {
            // The ellipsoid id must already be in the ellipsoids section; otherwise Lookup throws
            // FormatException.
            var datum = new GeodeticDatum(Str(d, "id"), Str(d, "name"), Lookup(ellipsoids, Str(d, "ellipsoid"), "ellipsoid"), Opt(d, "description"));
            datums[datum.Id] = datum;
        }

        // Duplicate codes are not rejected; Find and Plan then use whichever entry comes first in
        // this list.
        var systems = new List<CoordinateReferenceSystem>();
        foreach (var c in root.GetProperty("crs").EnumerateArray())
        {
            // Any kind other than "projected" (case-insensitive), including a misspelling, becomes
            // Geographic.
            var kind = Str(c, "kind");
            systems.Add(new CoordinateReferenceSystem
            {
                Code = Str(c, "code"),
                Name = Str(c, "name"),
                Aliases = c.TryGetProperty("aliases", out var aliases) ? [.. aliases.EnumerateArray().Select(a => a.GetString() ?? string.Empty)] : [],
                Kind = kind.Equals("projected", StringComparison.OrdinalIgnoreCase) ? CrsKind.Projected : CrsKind.Geographic,
                Datum = Lookup(datums, Str(c, "datum"), "datum"),
                Projection = c.TryGetProperty("projection", out var proj) ? ReadProjection(proj) : null,
                Units = Str(c, "units"),
                AreaOfUse = Opt(c, "areaOfUse"),
                Description = Opt(c, "description"),
                Source = Opt(c, "source")
            });
        }

        // Compact template entries for the zoned systems. Each expands into
        // one entry per zone and hemisphere at load time (see ExpandUtmFamily).
        if (root.TryGetProperty("utmFamilies", out var families))
        {
            foreach (var f in families.EnumerateArray())
            {
                // ExpandUtmFamily is a lazy iterator, but AddRange enumerates it at once, while
                // the JsonDocument is still open. Expanded zones come after the explicit crs
                // entries, so an explicit entry with the same code wins in Find.
                systems.AddRange(ExpandUtmFamily(f, Lookup(datums, Str(f, "datum"), "datum")));
            }
        }

        var transformations = new List<DatumTransformation>();
        if (root.TryGetProperty("transformations", out var ts))
        {
            foreach (var t in ts.EnumerateArray())
            {
                // Both objects are required; GetProperty throws KeyNotFoundException, not
                // FormatException, when either is absent. Inside parameters, any missing Helmert
                // value defaults to 0 through NumOr, an unknown method name makes Enum.Parse
                // throw, and any status other than "available" becomes Unavailable.
                var parameters = t.GetProperty("parameters");
                var provenance = t.GetProperty("provenance");
                transformations.Add(new DatumTransformation
                {
                    Id = Str(t, "id"),
                    Name = Str(t, "name"),
                    SourceDatum = Lookup(datums, Str(t, "sourceDatum"), "datum"),
                    TargetDatum = Lookup(datums, Str(t, "targetDatum"), "datum"),
                    Method = Enum.Parse<DatumTransformationMethod>(Str(t, "method"), ignoreCase: true),
                    Parameters = new HelmertParameters(
                        NumOr(parameters, "tx"), NumOr(parameters, "ty"), NumOr(parameters, "tz"),
                        NumOr(parameters, "rx"), NumOr(parameters, "ry"), NumOr(parameters, "rz"),
                        NumOr(parameters, "scalePpm")),
                    ParameterConvention = Opt(t, "parameterConvention"),
                    Units = Opt(t, "units"),
                    AccuracyMetres = t.TryGetProperty("accuracyMetres", out var acc) ? acc.GetDouble() : null,
                    AreaOfUse = Opt(t, "areaOfUse"),
                    Status = Str(t, "status").Equals("available", StringComparison.OrdinalIgnoreCase)
                        ? TransformationStatus.Available : TransformationStatus.Unavailable,
                    Provenance = new TransformationProvenance(
                        Opt(provenance, "parameterSource"), Opt(provenance, "publication"),
                        Opt(provenance, "expectedAccuracy"), Opt(provenance, "notes"))
                });
            }
        }

        return new CrsRegistry(systems, transformations);
    }

    /// <summary>
    /// Expands a compact UTM template into its individual zones. Each zone
    /// shares the datum, scale and false easting, but carries its own code,
    /// name, central meridian, false northing and area of use.
    /// </summary>
    private static IEnumerable<CoordinateReferenceSystem> ExpandUtmFamily(JsonElement f, GeodeticDatum datum)
    {
        // Missing template fields throw only when enumeration starts, which happens inside
        // AddRange in FromJson. Units and description are re-read for every zone.
        var namePattern = Str(f, "namePattern");
        var northBase = f.GetProperty("codeNorthBase").GetInt32();
        var southBase = f.GetProperty("codeSouthBase").GetInt32();
        var firstZone = f.GetProperty("firstZone").GetInt32();
        var lastZone = f.GetProperty("lastZone").GetInt32();

        // Northern hemisphere zones first, then the southern set.
        // Zone number ascending.
        foreach (var northern in (bool[])[true, false])
        {
            // Both bounds are inclusive, so first 1 and last 60 yield 60 northern and then 60
            // southern entries.
            for (var zone = firstZone; zone <= lastZone; zone++)
            {
                var zoneText = zone.ToString(CultureInfo.InvariantCulture);
                // Worked example: a north base of 32600 with zone 31 gives EPSG:32631. That zone's
                // central meridian is 31 * 6 - 183 = 3, and its area runs from 0 to 6 degrees
                // East. Zone 1 gives -177, from -180 to -174. Southern zones get a false northing
                // of 10000000.
                var code = (northern ? northBase : southBase) + zone;
                yield return new CoordinateReferenceSystem
                {
                    Code = "EPSG:" + code.ToString(CultureInfo.InvariantCulture),
                    Name = namePattern
                        .Replace("{zone}", zoneText, StringComparison.Ordinal)
                        .Replace("{hemisphere}", northern ? "N" : "S", StringComparison.Ordinal),
                    Kind = CrsKind.Projected,
                    Datum = datum,
                    Projection = new TransverseMercatorParameters(
                        LatitudeOfOrigin: 0,
                        // Zone n spans 6 degrees wide, centred on its own meridian.
                        CentralMeridian: zone * 6 - 183,
                        ScaleFactor: 0.9996,
                        FalseEasting: 500000,
                        FalseNorthing: northern ? 0 : 10000000),
                    Units = Str(f, "units"),
                    AreaOfUse = $"Between {zone * 6 - 186} and {zone * 6 - 180} degrees East, {(northern ? "northern" : "southern")} hemisphere.",
                    Description = Opt(f, "description"),
                    Source = "EPSG:" + code.ToString(CultureInfo.InvariantCulture)
                };
            }
        }
    }

    /// <summary>
    /// Only the TransverseMercator method is read. Every other method name throws FormatException,
    /// so the whole registry fails to load.
    /// </summary>
    private static TransverseMercatorParameters ReadProjection(JsonElement p)
    {
        var method = Str(p, "method");
        if (!method.Equals("TransverseMercator", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException($"Projection method \"{method}\" is not supported.");
        }
        return new TransverseMercatorParameters(
            LatitudeOfOrigin: Num(p, "latitudeOfOrigin"),
            CentralMeridian: Num(p, "centralMeridian"),
            ScaleFactor: Num(p, "scaleFactor"),
            FalseEasting: Num(p, "falseEasting"),
            FalseNorthing: Num(p, "falseNorthing"));
    }

    /// <summary>
    /// A dangling reference stops the load with FormatException rather than leaving a null datum or
    /// ellipsoid.
    /// </summary>
    private static T Lookup<T>(Dictionary<string, T> map, string key, string what)
        => map.TryGetValue(key, out var value)
            ? value
            : throw new FormatException($"Unknown {what} \"{key}\" in the CRS registry.");

    /// <summary>
    /// Required text. A missing property or a JSON null throws FormatException, and a non-string
    /// value makes GetString throw.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.GetString() is { } s ? s : throw new FormatException($"CRS registry entry is missing \"{name}\".");

    /// <summary>
    /// Optional text. A missing or null value becomes an empty string, never null.
    /// </summary>
    private static string Opt(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Required number; a non-numeric value makes GetDouble throw.
    /// </summary>
    private static double Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetDouble() : throw new FormatException($"CRS registry entry is missing \"{name}\".");

    /// <summary>
    /// A missing value reads as 0, which is the identity for every Helmert term, including
    /// scalePpm.
    /// </summary>
    private static double NumOr(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.GetDouble() : 0;

    /// <summary>Looks a CRS up by code (case-insensitive) or by name/alias (also case-insensitive).</summary>
    public CoordinateReferenceSystem? Find(string nameOrCode)
    {
        // Blank text and the "Not set" placeholder resolve to nothing, so a recorded absence never
        // matches an entry.
        if (string.IsNullOrWhiteSpace(nameOrCode) || IsNotSet(nameOrCode)) return null;
        // Example: "utm zone_31 n" and "UTMZONE31N" normalise to the same key. Punctuation such as
        // ':' is kept, and the first system in list order that matches any field wins.
        var key = Normalise(nameOrCode);
        return systems.FirstOrDefault(s =>
            Normalise(s.Code) == key || Normalise(s.AuthorityCode) == key ||
            Normalise(s.Name) == key || s.Aliases.Any(a => Normalise(a) == key));
    }

    /// <summary>
    /// Searches the systems whose name, code, datum name or aliases contain
    /// every word of the text, optionally limited to projected systems.
    /// </summary>
    public IReadOnlyList<CoordinateReferenceSystem> Search(string text, bool projectedOnly = false)
    {
        // With blank text, every system (or every projected system) is returned.
        IEnumerable<CoordinateReferenceSystem> query = systems;
        if (projectedOnly) query = query.Where(s => s.Kind == CrsKind.Projected);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Example: "WGS 84 / UTM" becomes WGS, 84 and UTM. Each word must appear as a
            // substring somewhere in the joined fields, so short numbers match broadly.
            var words = text.Split([' ', '/', ','], StringSplitOptions.RemoveEmptyEntries).Select(Normalise).ToArray();
            query = query.Where(s =>
            {
                var hay = Normalise(string.Join('|', new[] { s.Name, s.Code, s.Datum.Name }.Concat(s.Aliases)));
                return words.All(w => hay.Contains(w, StringComparison.Ordinal));
            });
        }
        // Materialised, so the caller gets a fixed list rather than a deferred query.
        return [.. query];
    }

    /// <summary>The registry's name for a CRS, the trimmed text if it is unknown, or "Not set".</summary>
    public string Canonical(string? nameOrCode)
        => Find(nameOrCode)?.Name ?? (string.IsNullOrWhiteSpace(nameOrCode) ? NotSet : nameOrCode.Trim());

    /// <summary>
    /// If both sides resolve, codes decide. Otherwise the raw texts are compared after normalising,
    /// so two unknown names that differ only in case, spacing or underscores count as the same, and
    /// so do two nulls.
    /// </summary>
    public bool AreSame(string? a, string? b)
    {
        var ca = Find(a);
        var cb = Find(b);
        return ca is not null && cb is not null
            ? ca.Code.Equals(cb.Code, StringComparison.OrdinalIgnoreCase)
            : Normalise(a ?? string.Empty) == Normalise(b ?? string.Empty);
    }

    /// <summary>
    /// Blank names become the "Not set" text, which Find rejects; the reason then says no system
    /// was recorded. When both sides fail, only the source is reported.
    /// </summary>
    public TransformationPlan Plan(string? sourceName, string? targetName)
    {
        var source = string.IsNullOrWhiteSpace(sourceName) ? NotSet : sourceName.Trim();
        var target = string.IsNullOrWhiteSpace(targetName) ? NotSet : targetName.Trim();

        var sourceCrs = Find(source);
        var targetCrs = Find(target);
        if (sourceCrs is null || targetCrs is null)
        {
            var unresolved = sourceCrs is null ? source : target;
            var reason = IsNotSet(unresolved)
                ? "No coordinate reference system is recorded, so GEO3NEX cannot know how to transform the coordinates."
                : $"\"{unresolved}\" is not in GEO3NEX's CRS registry. {NoVerifiedTransformation}";
            return TransformationPlan.Unavailable(source, target, sourceCrs, targetCrs, reason);
        }

        return Plan(sourceCrs, targetCrs);
    }

    public TransformationPlan Plan(CoordinateReferenceSystem source, CoordinateReferenceSystem target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        var operations = new List<CoordinateOperation>();

        // Same code means an available plan with no operations, even for projected systems.
        if (source.Code.Equals(target.Code, StringComparison.OrdinalIgnoreCase))
        {
            return TransformationPlan.Available(source, target, operations);
        }

        // Operation order is fixed: unproject to geographic on the source datum, shift datums,
        // then project. Two geographic systems on one datum with different codes therefore get an
        // empty operation list.
        if (source.Kind == CrsKind.Projected)
        {
            operations.Add(new InverseProjection(source));
        }

        if (!source.Datum.Id.Equals(target.Datum.Id, StringComparison.OrdinalIgnoreCase))
        {
            var shifts = DatumPath(source.Datum, target.Datum);
            if (shifts is null)
            {
                return TransformationPlan.Unavailable(source.Name, target.Name, source, target,
                    $"{NoVerifiedTransformation} (No verified datum transformation from {source.Datum.Name} to {target.Datum.Name}.)");
            }
            operations.AddRange(shifts);
        }

        if (target.Kind == CrsKind.Projected)
        {
            operations.Add(new ForwardProjection(target));
        }

        return TransformationPlan.Available(source, target, operations);
    }

    private DatumShift? FindShift(GeodeticDatum a, GeodeticDatum b)
    {
        // Only Available entries count, and the first match in file order wins. A reversed entry
        // is reused with inverse set instead of needing its own registry row.
        var direct = transformations.FirstOrDefault(x =>
            x.Status == TransformationStatus.Available && x.SourceDatum.Id == a.Id && x.TargetDatum.Id == b.Id);
        if (direct is not null) return new DatumShift(direct, inverse: false);

        var reverse = transformations.FirstOrDefault(x =>
            x.Status == TransformationStatus.Available && x.SourceDatum.Id == b.Id && x.TargetDatum.Id == a.Id);
        return reverse is not null ? new DatumShift(reverse, inverse: true) : null;
    }

    /// <summary>Finds a chain of available shifts between two datums, if any.</summary>
    private List<DatumShift>? DatumPath(GeodeticDatum from, GeodeticDatum to)
    {
        // A direct shift is always preferred over a two-step chain.
        if (FindShift(from, to) is { } direct) return [direct];

        // One pivot through any datum we can reach. The registry carries few
        // transformations, so a search over its datums is comfortably cheap.
        foreach (var pivot in transformations.SelectMany(x => new[] { x.SourceDatum, x.TargetDatum }).DistinctBy(x => x.Id))
        {
            if (pivot.Id == from.Id || pivot.Id == to.Id) continue;
            if (FindShift(from, pivot) is { } first && FindShift(pivot, to) is { } second)
            {
                return [first, second];
            }
        }
        return null;
    }

    /// <summary>
    /// Case-insensitive and tolerant of surrounding spaces, so " not SET " matches.
    /// </summary>
    private static bool IsNotSet(string value) => value.Trim().Equals(NotSet, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes whitespace and underscores and upper-cases with the invariant culture; other
    /// characters are kept.
    /// </summary>
    private static string Normalise(string value)
        => new(value.Where(c => !char.IsWhiteSpace(c) && c != '_').Select(char.ToUpperInvariant).ToArray());

    private static CrsRegistry LoadEmbedded()
    {
        var assembly = typeof(CrsRegistry).Assembly;
        // Single throws unless exactly one resource name ends with crs-registry.json. Through the
        // Lazy, that failure surfaces on every access to Default.
        var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("crs-registry.json", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return FromJson(reader.ReadToEnd());
    }
}
