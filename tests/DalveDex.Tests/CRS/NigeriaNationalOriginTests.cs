/*
 * Tests for converting Nigeria National Origin coordinates, given in feet or metres, to UTM. They
 * cover a CFA control station, a unit round trip, the range check applied after unit conversion,
 * and parsing of typed numbers.
 */
using DalveDex.CRS;

namespace DalveDex.Tests.CRS;

public class NigeriaNationalOriginTests
{
    [Fact]
    public void A_CFA_station_in_NNO_feet_converts_to_UTM()
    {
        // The first CFA station in the built-in station list.
        var station = CfaStations.Find(0)!;

        // ToUtm takes northing first, then easting, then the unit of both.
        var utm = NigeriaNationalOrigin.ToUtm(station.NorthingFeet, station.EastingFeet, NnoUnit.Feet);

        Assert.Equal(720199.5814, utm.Northing, 0.001);
        Assert.Equal(540763.6853, utm.Easting, 0.001);
        // The station's NNO northing is 913,000 ft, and the result also carries it in metres.
        Assert.Equal(913000 * NigeriaNationalOrigin.FeetToMetres, utm.NnoNorthingMetres, 6);
        // The text form is easting then northing, comma-separated, to three decimals.
        Assert.Equal("540763.685,720199.581", utm.EastingNorthingText);
        // Converting the metre values again must give the same northing, so the feet path and the
        // metre path agree.
        var inMetres = NigeriaNationalOrigin.ToUtm(utm.NnoNorthingMetres, utm.NnoEastingMetres, NnoUnit.Metres);
        Assert.Equal(utm.Northing, inMetres.Northing, 6);
    }

    [Fact]
    public void The_magnitude_bound_applies_in_metres_after_the_unit_is_converted()
    {
        // 20,000,000 NNO feet is about 6,096 km: accepted. The same number in metres is refused.
        NigeriaNationalOrigin.ToUtm(20_000_000, 0, NnoUnit.Feet);
        // 20,000,000 ft × 0.3048 = 6,096,000 m passes the bound, while 20,000,000 m does not, so
        // the limit lies between those two values.
        Assert.Throws<ArgumentOutOfRangeException>(() => NigeriaNationalOrigin.ToUtm(20_000_000, 0, NnoUnit.Metres));
        // NaN is refused as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => NigeriaNationalOrigin.ToUtm(0, double.NaN, NnoUnit.Metres));
    }

    [Fact]
    public void Typed_values_tolerate_grouping_but_not_overflow()
    {
        // Comma grouping and surrounding spaces are accepted.
        Assert.True(NigeriaNationalOrigin.TryParse(" 913,000.50 ", out var value));
        Assert.Equal(913000.5, value);
        // A space also works as a group separator.
        Assert.True(NigeriaNationalOrigin.TryParse("1 234", out value));
        Assert.Equal(1234, value);
        // 1e400 overflows a double, so parsing fails rather than giving infinity.
        Assert.False(NigeriaNationalOrigin.TryParse("1e400", out _));
        Assert.False(NigeriaNationalOrigin.TryParse("12a", out _));
    }
}
