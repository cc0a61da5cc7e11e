using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DalveDex.Export.AutoCad;

/// <summary>
/// Finds the AutoCAD installations a machine has. The `.scr` route needs an
/// executable to hand a script to, and the registry is where the release's
/// install location is kept. Only installations whose executable exists are
/// listed, newest first.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutoCadDetector
{
    public static IReadOnlyList<AutoCadInstallation> Detect()
    {
        var found = new List<AutoCadInstallation>();
        using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD");
        // A missing AutoCAD key yields an empty list rather than an exception.
        foreach (var release in root?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            using var product = root!.OpenSubKey(release);
            foreach (var language in product?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var key = product!.OpenSubKey(language);
                // Each release key holds one subkey per installed language; only those recording
                // an install location are considered.
                if (key?.GetValue("AcadLocation") is not string location) continue;

                var exe = Path.Combine(location, "acad.exe");
                if (!File.Exists(exe)) continue;
                // Several language keys can point at the same folder, so each executable is listed
                // once, compared without regard to case.
                if (found.Any(f => string.Equals(f.Executable, exe, StringComparison.OrdinalIgnoreCase))) continue;

                var displayName = key.GetValue("ProductName") as string ?? "AutoCAD";
                // Registry release keys carry a leading "R", such as "R24.1", which is removed to
                // match the profile's release number.
                found.Add(new AutoCadInstallation(displayName, AutoCadScriptProfile.ForRelease(release.TrimStart('R')), exe));
            }
        }
        // Unparseable releases sort last as version 0.0; numeric comparison puts "24.3" above
        // "24.10" would not, since Version compares components as numbers.
        return found
            .OrderByDescending(f => Version.TryParse(f.Profile.Release, out var v) ? v : new Version(0, 0))
            .ToList();
    }
}
