using System.Globalization;

namespace DalveDex.Geometry;

/// <summary>
/// Formats bearings at fixed precisions. Each method rounds the seconds
/// to <paramref name="secondsPlaces"/> <b>before</b> carrying into minutes and degrees, so a
/// rounded value like 60.0 seconds rolls over correctly (359° 59' 59.97" with zero places yields
/// 000° 00' 00", never 359° 59' 60").
/// </summary>
public static class BearingFormatter
{
    /// <summary>
    /// Formats as whole-circle degrees/minutes/seconds, e.g. "074° 32' 15"".
    /// </summary>
    public static string ToDms(Bearing bearing, int secondsPlaces = 0, IFormatProvider? formatProvider = null)
    {
        // Zero to six places only; SecondsFormat builds one '0' for each place.
        ArgumentOutOfRangeException.ThrowIfNegative(secondsPlaces);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(secondsPlaces, 6);
        formatProvider ??= CultureInfo.CurrentCulture;

        var (degrees, minutes, seconds) = Carry(bearing, secondsPlaces);
        return $"{degrees:000}° {minutes:00}' {seconds.ToString(SecondsFormat(secondsPlaces), formatProvider)}\"";
    }

    /// <summary>
    /// Formats as a quadrantal bearing, e.g. "N 74° 32' 15\" E".
    /// </summary>
    public static string ToQuadrantal(Bearing bearing, int secondsPlaces = 0, IFormatProvider? formatProvider = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(secondsPlaces);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(secondsPlaces, 6);
        formatProvider ??= CultureInfo.CurrentCulture;

        var quadrantal = bearing.ToQuadrantal();
        var (degrees, minutes, seconds) = Carry(quadrantal.Angle, secondsPlaces);
        // The default arm takes NorthWest along with any other value, so unlike
        // QuadrantalBearing.ToString this never throws.
        var (primary, secondary) = quadrantal.Quadrant switch
        {
            Quadrant.NorthEast => ("N", "E"),
            Quadrant.SouthEast => ("S", "E"),
            Quadrant.SouthWest => ("S", "W"),
            _ => ("N", "W")
        };

        return $"{primary} {degrees:00}° {minutes:00}' {seconds.ToString(SecondsFormat(secondsPlaces), formatProvider)}\" {secondary}";
    }

    /// <summary>
    /// Formats as decimal degrees, e.g. "74.9200°", with a degree sign suffix.
    /// </summary>
    public static string ToDecimalDegrees(Bearing bearing, int places = 4, IFormatProvider? formatProvider = null) =>
        bearing.Degrees.ToString($"F{places}", formatProvider ?? CultureInfo.CurrentCulture) + "°";

    private static (int degrees, int minutes, double seconds) Carry(Bearing bearing, int secondsPlaces)
    {
        var (degrees, minutes, seconds) = bearing.ToDegreesMinutesSeconds();
        // Rounding has to come before the carry checks: 59.97 seconds at zero places becomes 60
        // and must roll into minutes, not print as "60".
        seconds = Math.Round(seconds, secondsPlaces, MidpointRounding.AwayFromZero);

        if (seconds >= 60)
        {
            seconds = 0;
            minutes++;
        }

        if (minutes >= 60)
        {
            minutes = 0;
            // The modulo wraps 359° 59' 60" to 000° 00' 00". For a quadrantal angle the degrees
            // stay below 90, so the wrap never fires there.
            degrees = (degrees + 1) % 360;
        }

        return (degrees, minutes, seconds);
    }

    /// <summary>
    /// Two integer digits keep the seconds column aligned, e.g. 5.25 at two places formats as
    /// "05.25".
    /// </summary>
    private static string SecondsFormat(int places) => places == 0 ? "00" : "00." + new string('0', places);
}
