/*
 * Tests for the coordinate reference system registry. They cover looking up systems by code, name
 * or loose spelling, planning conversions between them, and running those plans in both directions
 * across the Minna–WGS 84 shift. The tests also check that unknown or unset systems yield an
 * unavailable plan that refuses to transform, and that a transformation whose status is not
 * available is never planned.
 */
using DalveDex.CRS;

namespace DalveDex.Tests.CRS;

/// <summary>
/// Expected values were computed independently with PROJ (cs2cs), using the EPSG definitions and
/// EPSG:1168 (Minna to WGS 84 (2), geocentric translation -92, -93, 122 m).
/// </summary>
public class CrsRegistryTests
{
    /// <summary>
    /// The built-in registry shared by every test in this class.
    /// </summary>
    private static readonly CrsRegistry Registry = CrsRegistry.Default;

    [Fact]
    public void A_Mid_Belt_point_converts_to_WGS_84_through_the_Minna_shift()
    {
        // Plan takes source then target, by name or by code.
        var plan = Registry.Plan("Minna / Nigeria Mid Belt", "WGS 84");

        Assert.True(plan.IsAvailable, plan.UnavailableReason);
        // The summary names the datum shift the plan uses.
        Assert.Contains("EPSG:1168", plan.Summary);
        // CrsCoordinate's X is easting, and for geographic output it is longitude, so X = 8.31 and
        // Y = 9.07 here.
        var geo = plan.Transform(new CrsCoordinate(650000, 560000));
        Assert.Equal(8.312281544, geo.X, 8);
        Assert.Equal(9.065710902, geo.Y, 8);
    }

    [Fact]
    public void Projected_to_projected_across_datums_runs_both_ways()
    {
        // Mid Belt (Minna) to WGS 84 / UTM zone 32N applies the shift forward; the way back applies it inverted.
        var there = Registry.Plan("EPSG:26392", "EPSG:32632").Transform(new CrsCoordinate(650000, 560000));
        // The tolerance is 5 mm for the projected output.
        Assert.Equal(424422.0765, there.X, 0.005);
        Assert.Equal(1002188.4761, there.Y, 0.005);

        // The same conversion asked for by names instead of EPSG codes, and in reverse, must land
        // back on the starting point.
        var back = Registry.Plan("WGS 84 / UTM zone 32N", "Minna / Nigeria Mid Belt").Transform(there);
        Assert.Equal(650000, back.X, 0.005);
        Assert.Equal(560000, back.Y, 0.005);
    }

    [Fact]
    public void Same_datum_is_a_projection_change_only()
    {
        var plan = Registry.Plan("Minna", "Minna / UTM zone 31N");

        // Both systems sit on the Minna datum, so the plan contains no datum step.
        Assert.Empty(plan.DatumTransformations);
        // Input is longitude 7.3, latitude 9.1 in degrees.
        var utm = plan.Transform(new CrsCoordinate(7.3, 9.1));
        Assert.Equal(972933.3904, utm.X, 0.005);
        Assert.Equal(1008627.2014, utm.Y, 0.005);
    }

    [Fact]
    public void Every_system_the_callers_name_is_in_the_embedded_registry()
    {
        // Every one of these codes must resolve in the registry.
        string[] codes = ["EPSG:26391", "EPSG:26392", "EPSG:26393", "EPSG:26331", "EPSG:26332",
            "EPSG:32631", "EPSG:32632", "EPSG:32633", "EPSG:4326", "EPSG:4263"];
        Assert.All(codes, code => Assert.NotNull(Registry.Find(code)));

        Assert.Equal("EPSG:4326", Registry.Find("WGS 84")!.Code);
        // Lookup accepts lower case with slashes and underscores in place of the spaced name.
        Assert.Equal("EPSG:32631", Registry.Find("wgs84/utm_zone31n")!.Code);
        Assert.Equal("EPSG:26331", Registry.Find("Minna / UTM zone 31N")!.Code);
        // Canonical turns a bare code number into the system's registered name.
        Assert.Equal("Minna / Nigeria Mid Belt", Registry.Canonical("26392"));
        Assert.Equal("Minna", Registry.Find("EPSG:26391")!.Datum.Name);
        // Every projected system in the registry is in metres.
        Assert.All(Registry.Systems.Where(s => s.Kind == CrsKind.Projected), s => Assert.Equal("metre", s.Units));
        // AreSame ignores surrounding spaces and letter case.
        Assert.True(Registry.AreSame("EPSG:4326", " wgs 84 "));
    }

    [Fact]
    public void Unknown_or_unset_systems_plan_as_unavailable_and_refuse_to_transform()
    {
        // "Not set" is planned as no recorded system, which is a different message from an unknown
        // name.
        var notSet = Registry.Plan("Not set", "WGS 84");
        var unknown = Registry.Plan("Clarke Grid 9", "WGS 84");

        Assert.False(notSet.IsAvailable);
        Assert.Contains("No coordinate reference system is recorded", notSet.Summary);
        Assert.Contains("\"Clarke Grid 9\" is not in", unknown.Summary);
        // Transform on an unavailable plan throws rather than returning a value.
        Assert.Throws<InvalidOperationException>(() => unknown.Transform(new CrsCoordinate(1, 1)));
        // A blank name canonicalises to the NotSet marker.
        Assert.Equal(CrsRegistry.NotSet, Registry.Canonical("  "));
    }

    [Fact]
    public void A_transformation_not_marked_available_is_never_used()
    {
        // A minimal registry of two datums on one ellipsoid, joined by a single transformation.
        const string json = """
            {
              "ellipsoids": [ { "id": "e", "name": "E", "semiMajorAxis": 6378137, "inverseFlattening": 298.257223563 } ],
              "datums": [ { "id": "a", "name": "A", "ellipsoid": "e" }, { "id": "b", "name": "B", "ellipsoid": "e" } ],
              "crs": [
                { "code": "X:1", "name": "Geo A", "kind": "geographic", "datum": "a", "units": "degree" },
                { "code": "X:2", "name": "Geo B", "kind": "geographic", "datum": "b", "units": "degree" }
              ],
              "transformations": [
                { "id": "T", "name": "A to B", "sourceDatum": "a", "targetDatum": "b", "method": "GeocentricTranslation",
                  "parameters": { "tx": 1 }, "status": "registration required", "provenance": { } }
              ]
            }
            """;
        var registry = CrsRegistry.FromJson(json);

        // The status text "registration required" is read as Unavailable.
        Assert.Equal(TransformationStatus.Unavailable, registry.Transformations[0].Status);
        // The plan is asked for from B to A, the inverse of the only transformation, and is
        // refused.
        Assert.False(registry.Plan("Geo B", "Geo A").IsAvailable);
    }
}
