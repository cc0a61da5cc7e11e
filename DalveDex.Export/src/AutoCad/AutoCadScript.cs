using System.IO;
using System.Linq;
using DalveDex.Layout;

namespace DalveDex.Export.AutoCad;

/// <summary>
/// One AutoCAD release, with the version number its COM ProgID carries and
/// the format a drawing is saved as.
/// </summary>
public sealed record AutoCadScriptProfile(string Name, string Release, string SaveAsFormat)
    : IAutoCadScriptProfile
{
    /// <summary>
    /// For example, the release "24.1" gives the ProgID "AutoCAD.Application.24.1".
    /// </summary>
    public string ProgId => "AutoCAD.Application." + Release;

    /// <summary>Known releases, newest first.</summary>
    public static IReadOnlyList<AutoCadScriptProfile> Known { get; } =
    [
        new("AutoCAD 2026", "25.1", "2018"),
        new("AutoCAD 2025", "25.0", "2018"),
        new("AutoCAD 2024", "24.3", "2018"),
        new("AutoCAD 2023", "24.2", "2018"),
        new("AutoCAD 2022", "24.1", "2018"),
        new("AutoCAD 2021", "24.0", "2018"),
        new("AutoCAD 2020", "23.1", "2018"),
        new("AutoCAD 2019", "23.0", "2018"),
        new("AutoCAD 2018", "22.0", "2018"),
        new("AutoCAD 2017", "21.0", "2013"),
        new("AutoCAD 2016", "20.1", "2013"),
        new("AutoCAD 2015", "20.0", "2013"),
        new("AutoCAD 2014", "19.1", "2013"),
        new("AutoCAD 2013", "19.0", "2013"),
        new("AutoCAD 2012", "18.2", "2010"),
        new("AutoCAD 2011", "18.1", "2010"),
        new("AutoCAD 2010", "18.0", "2010"),
    ];

    /// <summary>
    /// An unknown release falls back to the newest profile rather than failing, so detection always
    /// yields a profile.
    /// </summary>
    public static AutoCadScriptProfile ForRelease(string release) =>
        Known.FirstOrDefault(p => p.Release == release) ?? Known[0];
}

/// <summary>A release found on a machine, with the executable that runs it.</summary>
public sealed record AutoCadInstallation(string ProductName, AutoCadScriptProfile Profile, string Executable)
{
    /// <summary>
    /// The headless core console beside the product, or null where there is none.
    /// </summary>
    public string? CoreConsole
    {
        get
        {
            // An executable with no directory part yields a bare file name, which File.Exists
            // resolves against the current directory.
            var path = Path.Combine(Path.GetDirectoryName(Executable) ?? string.Empty, "accoreconsole.exe");
            return path is not null && File.Exists(path) ? path : null;
        }
    }

    public override string ToString() => $"{ProductName} ({Profile.Name})";
}
