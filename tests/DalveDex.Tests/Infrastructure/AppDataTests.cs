/*
 * Covers the per-user data folder: copying data across from a legacy folder, loading and saving
 * settings, and the security event log. Each component is pointed at a temporary folder. The
 * security log test sets a static path override and restores its previous value in finally, so
 * later tests are not redirected.
 */
using DalveDex.Infrastructure;

namespace DalveDex.Tests.Infrastructure;

public class AppDataTests
{
    [Fact]
    public void Legacy_data_is_copied_once_without_overwriting_or_deleting()
    {
        using var legacy = new TempFolder();
        using var current = new TempFolder();
        legacy.File("recent-projects.json", "old");
        legacy.File("Thumbnails/a.png");
        legacy.File("settings.json", "old settings");
        current.File("settings.json", "new settings");
        var paths = new AppPaths(current.Path);

        // Two files are copied: recent-projects.json and Thumbnails/a.png. settings.json is
        // skipped because the current folder already has one.
        Assert.Equal(2, AppPaths.MigrateLegacyData(legacy.Path, paths.Root));
        // The checks below show that EnsureCreated left both the copied files and the existing
        // settings in place.
        paths.EnsureCreated();

        Assert.Equal("old", File.ReadAllText(Path.Combine(paths.Root, "recent-projects.json")));
        Assert.True(File.Exists(Path.Combine(paths.Root, "Thumbnails", "a.png")));
        Assert.Equal("new settings", File.ReadAllText(paths.Settings));
        // Migration copies; the legacy files stay where they were.
        Assert.True(File.Exists(Path.Combine(legacy.Path, "settings.json")));
        Assert.True(Directory.Exists(paths.Logs) && Directory.Exists(paths.Templates));
        // A second run copies nothing, and a missing legacy folder is not an error.
        Assert.Equal(0, AppPaths.MigrateLegacyData(legacy.Path, paths.Root));
        Assert.Equal(0, AppPaths.MigrateLegacyData(Path.Combine(legacy.Path, "missing"), paths.Root));
    }

    [Fact]
    public void Settings_change_one_field_and_keep_the_rest()
    {
        using var temp = new TempFolder();
        var file = new AppPaths(temp.Path).Settings;
        // A missing file loads as default settings.
        Assert.Equal(new UserSettings().AutoSaveMinutes, UserSettings.Load(file).AutoSaveMinutes);

        (UserSettings.Load(file) with
        {
            AutoSaveMinutes = 15,
            WindowPlacements = new Dictionary<string, SavedWindowPlacement> { ["main"] = new(10, 20, 800, 600, true) },
        }).Save(file);
        (UserSettings.Load(file) with { Theme = "Dark" }).Save(file);

        // Each save is a load, a change to one field, then a save. The second save therefore keeps
        // the first save's AutoSaveMinutes and window placement.
        var loaded = UserSettings.Load(file);
        Assert.Equal(("Dark", 15), (loaded.Theme, loaded.AutoSaveMinutes));
        Assert.Equal(new SavedWindowPlacement(10, 20, 800, 600, true), loaded.WindowPlacements["main"]);

        File.WriteAllText(file, "{ broken");
        // Unreadable JSON falls back to the defaults, whose theme is System.
        Assert.Equal("System", UserSettings.Load(file).Theme);
    }

    [Fact]
    public void Security_events_are_one_line_each_and_the_file_stays_bounded()
    {
        using var temp = new TempFolder();
        var log = Path.Combine(temp.Path, "security.log");
        var previous = SecurityLog.PathOverride;
        SecurityLog.PathOverride = log;
        try
        {
            SecurityLog.Record("program-signature-invalid", "line one\r\nline two");
            // The carriage return and the line feed each become a space, which is why two spaces
            // separate the halves.
            Assert.EndsWith(" program-signature-invalid line one  line two", File.ReadAllLines(log).Single());
            Assert.Contains(SecurityLog.Events, e => e.EndsWith("line one  line two", StringComparison.Ordinal));

            var detail = new string('d', 1000);
            for (var i = 0; i < 1000; i++) SecurityLog.Record("flood", detail);
            // A thousand 1000-character details would far exceed 256 KiB. Instead the file rolls
            // over to .1 and stays under that size, and each line is cut to fewer than 400
            // characters.
            Assert.InRange(new FileInfo(log).Length, 1, 256 * 1024);
            Assert.True(File.Exists(log + ".1"));
            Assert.All(File.ReadAllLines(log), line => Assert.True(line.Length < 400));
        }
        finally
        {
            SecurityLog.PathOverride = previous;
        }
    }
}
