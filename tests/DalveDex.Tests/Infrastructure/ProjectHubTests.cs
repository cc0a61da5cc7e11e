/*
 * Tests the recent-projects list and the project hub catalogue, each saved as a JSON file under a
 * root folder. Most checks read through a fresh instance over the same folder, so they test what
 * was saved rather than what one object holds in memory.
 */
using DalveDex.Infrastructure;

namespace DalveDex.Tests.Infrastructure;

public class ProjectHubTests
{
    /// <summary>
    /// Both timestamps are set daysAgo days before now.
    /// </summary>
    private static HubProject Project(string path, string name, int daysAgo, bool pinned = false) =>
        new(path, name, "Client", "Lagos", "EPSG:26392", "A3", "1:1000",
            DateTimeOffset.UtcNow.AddDays(-daysAgo), DateTimeOffset.UtcNow.AddDays(-daysAgo), pinned);

    [Fact]
    public void Recent_projects_keep_ten_newest_first_and_survive_a_restart()
    {
        using var temp = new TempFolder();
        var paths = new AppPaths(temp.Path);
        var recents = new RecentProjects(paths);
        for (var i = 0; i < 12; i++) recents.Add($"/p/project{i}.geoproj");
        // This path differs from project5 only in case. It replaces that entry and moves to the
        // front.
        recents.Add("/P/PROJECT5.geoproj");

        var reloaded = new RecentProjects(paths).Entries;
        // After twelve adds and the re-add of project5, the list is PROJECT5, then project11 down
        // to project2 without project5, ten entries in all. project1 and project0 fall off the
        // end.
        Assert.Equal(10, reloaded.Count);
        Assert.Equal("/P/PROJECT5.geoproj", reloaded[0]);
        Assert.Equal("/p/project11.geoproj", reloaded[1]);
        Assert.DoesNotContain("/p/project5.geoproj", reloaded);
        Assert.DoesNotContain("/p/project1.geoproj", reloaded);
    }

    [Fact]
    public void Hub_adopts_recents_records_pins_and_queries_from_its_saved_catalogue()
    {
        using var temp = new TempFolder();
        var recents = new RecentProjects(new AppPaths(temp.Path));
        var old = temp.File("plans/old.geoproj");
        recents.Add(old);
        var hub = new ProjectHubCatalog(temp.Path);
        foreach (var path in recents.Entries) hub.Adopt(path);
        hub.Record(Project(temp.File("plans/alpha.geoproj"), "Alpha", 3));
        hub.Record(Project(temp.File("plans/zulu.geoproj"), "Zulu", 1));
        // The pin uses the path adopted from the recent list.
        hub.Pin(old, true);
        // Re-recording a pinned project keeps it pinned.
        hub.Record(Project(old, "Old", 9));

        var reopened = new ProjectHubCatalog(temp.Path);
        // The pinned project comes first in every sort: ahead of the newer Zulu, and ahead of
        // Alpha by name.
        Assert.Equal(["Old", "Zulu", "Alpha"], reopened.Query("", HubSort.MostUsed).Select(p => p.Name));
        Assert.Equal(["Old", "Zulu", "Alpha"], reopened.Query("", HubSort.Recent).Select(p => p.Name));
        Assert.Equal(["Old", "Alpha", "Zulu"], reopened.Query("", HubSort.Name).Select(p => p.Name));
        // The query is trimmed and matched against the file name without regard to case.
        Assert.Equal(["Alpha"], reopened.Query(" ALPHA.geo ", HubSort.Name).Select(p => p.Name));
        Assert.True(reopened.Find(old)!.Pinned);
    }

    [Fact]
    public void Rename_moves_the_file_and_thumbnail_and_refuses_an_existing_name()
    {
        using var temp = new TempFolder();
        var hub = new ProjectHubCatalog(temp.Path);
        var path = temp.File("plans/site.geoproj");
        temp.File("plans/taken.geoproj");
        hub.Record(Project(path, "site", 0));
        Directory.CreateDirectory(hub.ThumbnailFolder);
        File.WriteAllText(hub.ThumbnailPath(path), "png");

        // The new name is trimmed and its slash dropped, giving "Estate phase2" in the same
        // folder.
        var renamed = hub.Rename(path, " Estate phase/2 ");

        Assert.Equal(Path.Combine(temp.Path, "plans", "Estate phase2.geoproj"), renamed);
        Assert.True(File.Exists(renamed));
        Assert.True(File.Exists(hub.ThumbnailPath(renamed)));
        Assert.Equal("Estate phase2", new ProjectHubCatalog(temp.Path).Find(renamed)!.Name);
        // A name already used by another file throws, and the project stays at its path.
        Assert.Throws<IOException>(() => hub.Rename(renamed, "taken"));
        Assert.True(File.Exists(renamed));
    }

    [Fact]
    public void A_malformed_catalogue_or_recent_list_loads_empty()
    {
        using var temp = new TempFolder();
        temp.File("project-hub.json", "{ not json");
        temp.File("recent-projects.json", "[1, 2");
        // Neither broken file throws; both load as empty.
        Assert.Empty(new ProjectHubCatalog(temp.Path).Projects);
        Assert.Empty(new RecentProjects(new AppPaths(temp.Path)).Entries);
    }
}
