/*
 * Tests for the normal cloud workflows against the loopback server. They cover a session surviving
 * sign-out, sign-in and a restart; a project uploaded, changed and synced; a conflict between two
 * devices settled by keeping one side; and an older version downloaded and restored. Versions
 * count up from 1 per project, and each test runs on fresh accounts made by CloudTestBase.
 */
using DalveDex.Cloud;

namespace DalveDex.Tests.Cloud;

/// <summary>
/// Shares the server fixture, so these tests do not run in parallel with CloudFaultTests.
/// </summary>
[Collection("Cloud")]
public sealed class CloudJobTests : CloudTestBase
{
    [Fact]
    public async Task Register_sign_out_and_sign_in_again_and_the_saved_session_comes_back()
    {
        Device a = NewDevice("A");
        string email = $"{Guid.NewGuid():N}@example.test";
        await a.Client.RegisterAsync(email, "Ada", "secret", "A", Ct);
        await a.Client.SignOutAsync(Ct);
        // Signing out clears the client's token.
        Assert.Null(a.Client.Token);

        CloudAccount account = await a.Client.SignInAsync(email, "secret", "A", Ct);
        // The session is stored in the device's state folder.
        a.State.SaveSession(a.Client.Token!, account);

        // The next start restores the token from disk without signing in.
        Device again = NewDevice("A");
        // A second device reads the same state folder with the same pass-through protector and
        // reuses the saved token.
        again.Client.Token = new CloudState(Path.Combine(a.Folder, "state"), new PlainProtector()).LoadSession()!.Value.Token;
        CloudUsage usage = await again.Client.UsageAsync(Ct);
        Assert.Equal((email, "Ada"), (usage.Email, usage.Name));
    }

    [Fact]
    public async Task Upload_a_new_project_then_change_and_sync_it()
    {
        Device a = await Registered("A");
        string file = a.File("Plot 12.geoproj", "first");
        SyncResult added = await a.Sync.UploadNewAsync(file, "Plot 12", Ct);
        // The first upload creates version 1.
        Assert.Equal((SyncOutcome.Uploaded, 1), (added.Outcome, added.Link!.BaseVersion));
        // Syncing again with the file unchanged does nothing.
        Assert.Equal(SyncOutcome.UpToDate, (await a.Sync.SyncAsync(file, true, Ct)).Outcome);

        File.WriteAllText(file, "second");
        SyncResult synced = await a.Sync.SyncAsync(file, true, Ct);
        Assert.Equal((SyncOutcome.Uploaded, 2), (synced.Outcome, synced.Link!.BaseVersion));
        // Version 2 holds the new bytes.
        Assert.Equal("second"u8.ToArray(), await a.Client.DownloadAsync(synced.Link.ProjectId, 2, Ct));

        // The server finds the same bytes as its head and mints nothing.
        SyncResult kept = await a.Sync.KeepLocalAsync(file, Ct);
        Assert.Equal((SyncOutcome.UpToDate, 2), (kept.Outcome, kept.Link!.BaseVersion));
        // The project still has only the two versions.
        Assert.Equal(2, (await a.Client.VersionsAsync(synced.Link.ProjectId, Ct)).Count);
    }

    [Fact]
    public async Task A_change_from_another_device_is_a_conflict_until_one_side_is_chosen()
    {
        Device a = await Registered("A");
        string fileA = a.File("Estate.geoproj", "base");
        // A makes version 1.
        string id = (await a.Sync.UploadNewAsync(fileA, "Estate", Ct)).Link!.ProjectId;

        Device b = NewDevice("B");
        b.Client.Token = a.Client.Token;
        // A null version downloads the latest version into B's folder and links the file there.
        string fileB = await b.Sync.DownloadNewAsync(await b.Client.ProjectAsync(id, Ct), b.Folder, null, Ct);
        File.WriteAllText(fileB, "from B");
        // B's edit becomes version 2.
        Assert.Equal(SyncOutcome.Uploaded, (await b.Sync.SyncAsync(fileB, true, Ct)).Outcome);

        File.WriteAllText(fileA, "from A");
        // A's base is version 1, so its edit conflicts with B's version 2, and A's file is left as
        // it was.
        Assert.Equal(SyncOutcome.Conflict, (await a.Sync.SyncAsync(fileA, true, Ct)).Outcome);
        Assert.Equal("from A", File.ReadAllText(fileA));
        // An upload on a stale base is answered with the head that moved past it.
        CloudUpload stale = await a.Client.UploadAsync(id, 1, "from A"u8.ToArray(), "A", null, Ct);
        // The answer reports the conflict and gives version 2 as the head.
        Assert.Equal((true, 2), (stale.Conflict, stale.Version));

        // Keeping A's side uploads it as version 3.
        Assert.Equal(SyncOutcome.Uploaded, (await a.Sync.KeepLocalAsync(fileA, Ct)).Outcome);
        // B has the file open: the cloud's copy is announced, not written under it.
        Assert.Equal(SyncOutcome.CloudNewer, (await b.Sync.SyncAsync(fileB, true, Ct)).Outcome);
        // With false as the second argument, the same pass writes the cloud copy into B's file.
        SyncResult taken = await b.Sync.SyncAsync(fileB, false, Ct);
        Assert.Equal(SyncOutcome.Downloaded, taken.Outcome);
        Assert.Equal("from A", File.ReadAllText(fileB));
        // B's overwritten text is kept as the only file in the backup folder.
        Assert.Equal("from B", File.ReadAllText(Assert.Single(Directory.GetFiles(b.State.BackupFolder))));
    }

    [Fact]
    public async Task Download_and_restore_an_older_version()
    {
        Device a = await Registered("A");
        string file = a.File("Layout.geoproj", "version one");
        string id = (await a.Sync.UploadNewAsync(file, "Layout", Ct)).Link!.ProjectId;
        File.WriteAllText(file, "version two");
        // The change becomes version 2.
        await a.Sync.SyncAsync(file, false, Ct);

        // Asking for version 1 writes it as a new file.
        string old = await a.Sync.DownloadNewAsync(await a.Client.ProjectAsync(id, Ct), a.Folder, 1, Ct);
        Assert.Equal("version one", File.ReadAllText(old));
        // The downloaded old version is not linked to the project.
        Assert.Null(a.State.LinkFor(old));

        // Restoring version 1 creates version 3 with version 1's contents, rather than deleting
        // version 2.
        Assert.Equal(3, await a.Client.RestoreAsync(id, 1, "A", Ct));
        Assert.Equal(SyncOutcome.Downloaded, (await a.Sync.SyncAsync(file, false, Ct)).Outcome);
        // The linked file now holds the restored version 1 text.
        Assert.Equal("version one", File.ReadAllText(file));
    }
}
