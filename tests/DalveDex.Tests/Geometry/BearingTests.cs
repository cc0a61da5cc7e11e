/*
 * Checks the bearing value type, its parser and its formatter. The parser accepts several ways of
 * writing degrees, minutes and seconds, and refuses parts that are out of range. The formatter
 * rounds the seconds and carries that rounding up into minutes, then degrees, then the wrap at
 * north. The formatter tests pass the invariant culture, so the decimal separator does not depend
 * on the machine running them.
 */
using System.Globalization;
using DalveDex.Geometry;

namespace DalveDex.Tests.Geometry;

public class BearingTests
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Fact]
    public void Typed_bearings_parse_in_each_written_form()
    {
        foreach (var text in new[] { "125.315", "125d18'54.0\"", "125°18-54.0", "125° 18′ 54″", "125º18'54''" })
        {
            Assert.True(BearingParser.TryParse(text, out var bearing), text);
            // 125° 18' 54" is 125 + 18/60 + 54/3600 = 125.315, so all five forms agree with the
            // decimal one.
            Assert.Equal(125.315, bearing.Degrees, 9);
        }
    }

    [Theory]
    [InlineData("45° 60'")]
    [InlineData("45° 10' 60")]
    [InlineData("360")]
    [InlineData("-10")]
    [InlineData("N 45 E")]
    [InlineData(" ")]
    public void Out_of_range_or_foreign_text_is_refused(string text)
    {
        Assert.False(BearingParser.TryParse(text, out var bearing));
        // A refused parse leaves the output at North.
        Assert.Equal(Bearing.North, bearing);
    }

    [Fact]
    public void Whole_circle_and_quadrantal_formats()
    {
        var bearing = Bearing.FromDegreesMinutesSeconds(74, 32, 15);

        Assert.Equal("074° 32' 15\"", BearingFormatter.ToDms(bearing, 0, Invariant));
        Assert.Equal("074° 32' 15.00\"", BearingFormatter.ToDms(bearing, 2, Invariant));
        // 74° 32' 15" lies between north and east, so the quadrantal angle is the bearing itself.
        Assert.Equal("N 74° 32' 15\" E", BearingFormatter.ToQuadrantal(bearing, 0, Invariant));
        // 135.5° is 180 - 135.5 = 44.5° east of south, written as 44° 30'.
        Assert.Equal("S 44° 30' 00\" E", BearingFormatter.ToQuadrantal(Bearing.FromDegrees(135.5), 0, Invariant));
        Assert.Equal("S 10° 00' 00\" W", BearingFormatter.ToQuadrantal(Bearing.FromDegrees(190), 0, Invariant));
        Assert.Equal("N 60° 00' 00\" W", BearingFormatter.ToQuadrantal(Bearing.FromDegrees(300), 0, Invariant));
        // 74 + 32/60 + 15/3600 = 74.5375.
        Assert.Equal("74.5375°", BearingFormatter.ToDecimalDegrees(bearing, 4, Invariant));
        // Seven decimal places of seconds is out of range, while two are accepted above.
        Assert.Throws<ArgumentOutOfRangeException>(() => BearingFormatter.ToDms(bearing, 7));
    }

    [Fact]
    public void Rounded_seconds_carry_through_minutes_and_wrap_at_north()
    {
        // 359.99999° is 359° 59' 59.964". The seconds round to 60", which carries up to 360° and
        // wraps to 000°.
        Assert.Equal("000° 00' 00\"", BearingFormatter.ToDms(Bearing.FromDegrees(359.99999), 0, Invariant));
        Assert.Equal("011° 00' 00\"", BearingFormatter.ToDms(Bearing.FromDegrees(10.99999), 0, Invariant));
        // 360 - 349.000001 = 10.999999° west of north, which rounds up to 11°.
        Assert.Equal("N 11° 00' 00\" W", BearingFormatter.ToQuadrantal(Bearing.FromDegrees(349.000001), 0, Invariant));
    }

    [Fact]
    public void Angles_normalise_into_the_whole_circle()
    {
        Assert.Equal(270, Bearing.FromDegrees(-90).Degrees, 9);
        // The sign applies to the whole angle: -(30° 15') = -30.25°, which normalises to 329.75°.
        Assert.Equal(329.75, Bearing.FromDegreesMinutesSeconds(-30, 15, 0).Degrees, 9);
        // A tiny negative angle becomes exactly zero, not a value just under a full circle.
        Assert.Equal(0, Bearing.FromRadians(-1e-20).Radians);
        Assert.Equal(10, Bearing.FromDegrees(190).Reverse().Degrees, 9);
        // Separation is the smaller angle across north, 20°, and it is returned in radians.
        Assert.Equal(20, Bearing.Separation(Bearing.FromDegrees(350), Bearing.FromDegrees(10)) * 180 / Math.PI, 9);
        Assert.Throws<ArgumentOutOfRangeException>(() => Bearing.FromDegreesMinutesSeconds(10, 60, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Bearing.FromDegrees(double.NaN));

        var (d, m, s) = Bearing.FromDegrees(123.5125).ToDegreesMinutesSeconds();
        Assert.Equal((123, 30), (d, m));
        // 0.5125° is 30.75', which gives 30 minutes and 0.75 * 60 = 45 seconds.
        Assert.Equal(45, s, 6);
    }

    [Fact]
    public void Quadrantal_bearings_round_trip_in_every_quadrant()
    {
        foreach (var degrees in new[] { 30.0, 120.0, 200.0, 300.0 })
        {
            var bearing = Bearing.FromDegrees(degrees);
            Assert.Equal(degrees, bearing.ToQuadrantal().ToWholeCircle().Degrees, 9);
        }
        Assert.Equal(Quadrant.SouthWest, Bearing.FromDegrees(200).ToQuadrantal().Quadrant);
    }
}
