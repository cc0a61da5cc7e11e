/*
 * Tests for formatting angles as degrees-minutes-seconds or decimal degrees and parsing them back.
 * The tests cover a round trip, carrying of rounded seconds, hemisphere letters, separators and
 * range checks.
 */
using DalveDex.CRS;

namespace DalveDex.Tests.CRS;

public class AngleTextTests
{
    [Fact]
    public void Dms_text_reads_back_to_the_same_angle()
    {
        // -8.312281544° is 8° plus 0.312281544 × 60 = 18.7369 minutes, that is 18' and 0.7369 × 60
        // ≈ 44.214". The negative longitude becomes W.
        var text = AngleText.Dms(-8.312281544, isLatitude: false);

        Assert.Equal("8°18'44.214\"W", text);
        Assert.True(AngleText.TryParse(text, isLatitude: false, out var degrees));
        Assert.Equal(-8.312281544, degrees, 6);
        // Decimal degrees are written to 8 places.
        Assert.Equal("9.06571090", AngleText.DecimalDegrees(9.065710902));
    }

    /// <summary>
    /// 0.9999999° is 59.999994', which is 59' and 59.99964". That rounds to 60.000" at three places
    /// and must carry up to 30°00'00.000".
    /// </summary>
    [Fact]
    public void Rounded_seconds_carry_into_minutes_and_degrees()
        => Assert.Equal("30°00'00.000\"N", AngleText.Dms(29.9999999, isLatitude: true));

    [Fact]
    public void Hemisphere_letters_and_ranges_are_checked()
    {
        // Space-separated fields give 40 + 42/60 + 46.1/3600 ≈ 40.712806, and S makes it negative.
        Assert.True(AngleText.TryParse("40 42 46.1 S", isLatitude: true, out var south));
        Assert.Equal(-40.712806, south, 6);
        // Degree, prime and double-prime signs are accepted too. 74° + 21.6/3600 = 74.006, and W
        // makes it negative.
        Assert.True(AngleText.TryParse("74°0′21.6″W", isLatitude: false, out var west));
        Assert.Equal(-74.006, west, 6);
        // A minus sign together with a hemisphere letter is refused, as is a longitude letter on a
        // latitude.
        Assert.False(AngleText.TryParse("-40N", isLatitude: true, out _));
        Assert.False(AngleText.TryParse("40E", isLatitude: true, out _));
        // Sixty minutes is out of range rather than carried.
        Assert.False(AngleText.TryParse("40 60 00", isLatitude: true, out _));
        // Latitude is bounded by 90, while longitude accepts -180 itself.
        Assert.False(AngleText.TryParse("90.5", isLatitude: true, out _));
        Assert.True(AngleText.TryParse("-180", isLatitude: false, out _));
    }
}
