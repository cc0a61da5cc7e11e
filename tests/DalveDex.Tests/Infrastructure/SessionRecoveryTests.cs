/*
 * Checks the crash-recovery marker. Begin records a project and its recovery copy, and a fresh
 * SessionRecovery over the same folder reports both through Unclean until End clears the marker.
 * RecoveryPath names copies so that two projects with one file name do not collide.
 */
using DalveDex.Infrastructure;

namespace DalveDex.Tests.Infrastructure;

public class SessionRecoveryTests
{
    [Fact]
    public void An_open_session_is_found_unclean_until_it_ends()
    {
        using var temp = new TempFolder();
        var project = temp.File("plans/site.geoproj");
        var recovery = new SessionRecovery(temp.Path);
        var copy = recovery.RecoveryPath(project, ".geoproj");
        // The copy is written to disk before Begin, because Unclean only reports a copy path while
        // that file exists, as the deletion below shows.
        Directory.CreateDirectory(recovery.RecoveryFolder);
        File.WriteAllText(copy, "snapshot");
        recovery.Begin(project, copy);

        // The next start reads the marker the crashed run left.
        Assert.Equal((project, copy), new SessionRecovery(temp.Path).Unclean());

        // With the copy deleted, Unclean still reports the project but gives a null copy path.
        File.Delete(copy);
        Assert.Equal((project, (string?)null), new SessionRecovery(temp.Path).Unclean());

        recovery.End();
        Assert.Null(new SessionRecovery(temp.Path).Unclean());
    }

    [Fact]
    public void Recovery_copies_of_same_named_projects_stay_apart()
    {
        var recovery = new SessionRecovery(Path.GetTempPath());
        var a = recovery.RecoveryPath(Path.Combine(Path.GetTempPath(), "a", "site.geoproj"), ".geoproj");
        var b = recovery.RecoveryPath(Path.Combine(Path.GetTempPath(), "b", "site.geoproj"), ".geoproj");

        Assert.NotEqual(a, b);
        Assert.StartsWith("site-", Path.GetFileName(a));
        Assert.Equal("Unsaved project.recovered.geoproj", Path.GetFileName(recovery.RecoveryPath(null, ".geoproj")));
    }
}
