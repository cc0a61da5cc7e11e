using DalveDex.Core.Styling;

namespace DalveDex.Layout;

/// <summary>
/// The survey-control colour mapping: controls read as CONTROL. Blue marks every control survey mark, in place of the parcel's colour and the plain ink alike.
/// </summary>
public static class ControlMapColours
{
    /// <summary>The survey blue on a LIGHT drawing ground.</summary>
    public const string BlueHex = "#1414E6";

    /// <summary>The same blue lifted onto a DARK ground, where #1414E6 would read as a dark blot.</summary>
    public const string BlueOnDarkHex = "#6E92FF";

    /// <summary>The mapping's control blue; on-dark is the legible route for a dark host, never a different colour.</summary>
    public static RgbaColor Blue(bool onDark = false) => RgbaColor.Parse(onDark ? BlueOnDarkHex : BlueHex);

    /// <summary>The colour per ink: controls blue, the parcel its own colour, everything else the plain drawing ink.</summary>
    public static RgbaColor For(SceneInk ink, RgbaColor plainInk, RgbaColor parcelInk, bool onDark = false) =>
        ink switch
        {
            SceneInk.Parcel => parcelInk,
            SceneInk.Control => Blue(onDark),
            _ => plainInk
        };
}
