using System.Text.Json;

namespace DalveDex.Cloud;

/// <summary>What happened during a sync. <see cref="SyncOutcome.Conflict"/> and friends are normal
/// outcomes, not failures; <see cref="SyncOutcome.Failed"/> is the exception.</summary>
public enum SyncOutcome
{
    /// <summary>Nothing changed here and nothing changed in the cloud.</summary>
    UpToDate,

    /// <summary>Our changes were sent.</summary>
    Uploaded,

    /// <summary>The cloud's changes were applied to the local file.</summary>
    Downloaded,

    /// <summary>Nothing changed here, but the cloud is ahead and the file is open, so it was left alone.</summary>
    CloudNewer,

    /// <summary>Both sides changed since the last sync. Neither is overwritten.</summary>
    Conflict,

    /// <summary>The cloud could not be reached. The change was recorded locally for the next sync.</summary>
    Offline,

    NotLinked,
    SignedOut,
    Failed,
}

/// <summary>Where a sync ended up. Text that goes straight to the user, never an exception, because
/// "you changed the file in two places" is an ordinary case the app is expected to handle.</summary>
public sealed record SyncResult(SyncOutcome Outcome, string Message, CloudLink? Link = null, CloudVersion? CloudHead = null);

/// <summary>
/// Keeps one project file and its copy in BRIDADEX Cloud in step.
///
/// <see cref="SyncAsync"/> always reads the file fresh and compares its *content* with the last
/// synced version, so a file touched without being changed is not uploaded again.
///
/// A conflict is never resolved by overwriting: the file here belongs to a user who has not seen
/// what is in the cloud. Only an explicit choice replaces one side with the other.
/// </summary>
public sealed class CloudSync
{
    private readonly CloudClient client;
    private readonly CloudState state;
    private readonly string device;
    private readonly Func<string, IReadOnlyDictionary<string, string>> metadataOf;

    public CloudSync(CloudClient client, CloudState state, string device, Func<string, IReadOnlyDictionary<string, string>> metadataOf)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.state = state ?? throw new ArgumentNullException(nameof(state));
        // A null device name is sent as empty. From then shows that as "another computer".
        this.device = device ?? string.Empty;
        this.metadataOf = metadataOf ?? throw new ArgumentNullException(nameof(metadataOf));
    }

    /// <summary>Add <paramref name="localPath"/> to BRIDADEX Cloud as a new project, linked to it.</summary>
    public async Task<SyncResult> UploadNewAsync(string localPath, string name, CancellationToken ct)
    {
        byte[] bytes = await ReadShared(localPath, ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> metadata = metadataOf(localPath);
        CloudProject project = await client.CreateProjectAsync(name, metadata, ct).ConfigureAwait(false);
        // Base version 0 marks the very first upload into the new, empty project.
        CloudUpload upload = await client.UploadAsync(project.Id, 0, bytes, device, metadata, ct).ConfigureAwait(false);
        var link = new CloudLink(localPath, project.Id, name, upload.Version, CloudClient.Sha256(bytes), DateTimeOffset.Now, Pending: false);
        state.Save(link);
        return new SyncResult(SyncOutcome.Uploaded, $"\"{name}\" is in BRIDADEX Cloud (version {upload.Version}).", link);
    }

    /// <summary>Reconcile the local file with the cloud copy: upload, take the cloud's version, or
    /// report a conflict. Reads the file itself; you do not need to have synced it first.</summary>
    public async Task<SyncResult> SyncAsync(string localPath, bool isOpen, CancellationToken ct)
    {
        if (client.Token is null)
        {
            return new SyncResult(SyncOutcome.SignedOut, "Sign in to BRIDADEX Cloud to synchronise.");
        }
        CloudLink? link = state.LinkFor(localPath);
        if (link is null)
        {
            return new SyncResult(SyncOutcome.NotLinked, "This project is not in BRIDADEX Cloud.");
        }
        if (!File.Exists(localPath))
        {
            return new SyncResult(SyncOutcome.Failed, "The local project file is missing.", link);
        }

        byte[] bytes = await ReadShared(localPath, ct).ConfigureAwait(false);
        string sha = CloudClient.Sha256(bytes);
        bool localChanged = !string.Equals(sha, link.BaseSha256, StringComparison.OrdinalIgnoreCase);

        CloudProject cloud;
        try
        {
            cloud = await client.ProjectAsync(link.ProjectId, ct).ConfigureAwait(false);
        }
        catch (CloudOfflineException exception)
        {
            // Only a real local change is marked pending. The link is saved once, so later offline
            // tries do not rewrite the map for nothing.
            if (localChanged && !link.Pending)
            {
                link = link with { Pending = true };
                state.Save(link);
            }
            return new SyncResult(SyncOutcome.Offline, exception.Message, link);
        }
        catch (CloudException exception) when (exception.Status == 404)
        {
            return new SyncResult(SyncOutcome.Failed, "This project's cloud copy was deleted. Upload it again to keep it in the cloud.", link);
        }

        // The cloud counts as changed whenever its head differs from the version last synced, in
        // either direction. Content is never compared here.
        bool cloudChanged = cloud.HeadVersion != link.BaseVersion;
        if (!localChanged && !cloudChanged)
        {
            link = link with { Pending = false, LastSync = DateTimeOffset.Now };
            state.Save(link);
            return new SyncResult(SyncOutcome.UpToDate, "Synced.", link, cloud.Head);
        }
        if (localChanged && !cloudChanged)
        {
            // The upload is based on the version last synced. If the cloud moved in between, the
            // server can answer with a conflict, which Upload reports without touching the link.
            return await Upload(link, bytes, sha, link.BaseVersion, ct).ConfigureAwait(false);
        }
        if (!localChanged)
        {
            // An open file is never replaced under the user. The cloud version is only announced,
            // and the link keeps its old base so the next sync finds it again.
            if (isOpen)
            {
                return new SyncResult(SyncOutcome.CloudNewer, $"A newer version ({cloud.HeadVersion}) is in the cloud{From(cloud.Head)}.", link, cloud.Head);
            }
            return await TakeCloud(link, cloud, ct).ConfigureAwait(false);
        }
        // Both sides changed, so nothing is written or uploaded. The caller must pick
        // KeepLocalAsync, UseCloudAsync or SaveCloudCopyAsync.
        return new SyncResult(SyncOutcome.Conflict, "Project changed in another location.", link, cloud.Head);
    }

    /// <summary>Upload the local file as the cloud's next version, regardless of what it currently holds.</summary>
    public async Task<SyncResult> KeepLocalAsync(string localPath, CancellationToken ct)
    {
        CloudLink link = state.LinkFor(localPath) ?? throw new CloudException("This project is not in BRIDADEX Cloud.");
        byte[] bytes = await ReadShared(localPath, ct).ConfigureAwait(false);
        CloudProject cloud = await client.ProjectAsync(link.ProjectId, ct).ConfigureAwait(false);
        // Taking the current head as the base makes this upload succeed over whatever the cloud
        // holds. That is how the user picks their own copy after a conflict.
        return await Upload(link, bytes, CloudClient.Sha256(bytes), cloud.HeadVersion, ct).ConfigureAwait(false);
    }

    /// <summary>Replace the local file with the cloud's version. The old file is backed up first.</summary>
    public async Task<SyncResult> UseCloudAsync(string localPath, CancellationToken ct)
    {
        CloudLink link = state.LinkFor(localPath) ?? throw new CloudException("This project is not in BRIDADEX Cloud.");
        CloudProject cloud = await client.ProjectAsync(link.ProjectId, ct).ConfigureAwait(false);
        return await TakeCloud(link, cloud, ct).ConfigureAwait(false);
    }

    /// <summary>Save the cloud's version beside the local file, leaving both in place.</summary>
    public async Task<string> SaveCloudCopyAsync(string localPath, CancellationToken ct)
    {
        CloudLink link = state.LinkFor(localPath) ?? throw new CloudException("This project is not in BRIDADEX Cloud.");
        CloudProject cloud = await client.ProjectAsync(link.ProjectId, ct).ConfigureAwait(false);
        byte[] bytes = await client.DownloadAsync(link.ProjectId, cloud.HeadVersion, ct).ConfigureAwait(false);
        string destination = Unique(Path.GetDirectoryName(localPath)!, $"{Path.GetFileNameWithoutExtension(localPath)} (cloud version {cloud.HeadVersion})", Path.GetExtension(localPath));
        CloudState.WriteAtomically(destination, bytes);
        return destination;
    }

    /// <summary>
    /// Fetch the cloud's current version into memory without touching the file: for deciding whether a
    /// takeover is safe *before* committing to it, where the cost of reading wrongly is a confirmation
    /// box dismissed rather than a file overwritten.
    /// </summary>
    public async Task<(byte[] Bytes, CloudVersion? Head)> PeekCloudAsync(string localPath, CancellationToken ct)
    {
        CloudLink link = state.LinkFor(localPath) ?? throw new CloudException("This project is not in BRIDADEX Cloud.");
        CloudProject cloud = await client.ProjectAsync(link.ProjectId, ct).ConfigureAwait(false);
        byte[] bytes = await client.DownloadAsync(link.ProjectId, cloud.HeadVersion, ct).ConfigureAwait(false);
        return (bytes, cloud.Head);
    }

    /// <summary>
    /// Download a cloud project to disk as a new file, optionally a specific past version. Saving an
    /// old version beside the current file leaves the cloud and every other device untouched.
    /// </summary>
    public async Task<string> DownloadNewAsync(CloudProject project, string folder, int? version, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(project);
        int number = version ?? project.HeadVersion;
        // A head version of 0 or less means nothing has been uploaded yet, so there is nothing to
        // download.
        if (number <= 0)
        {
            throw new CloudException("This cloud project has no content yet.");
        }
        byte[] bytes = await client.DownloadAsync(project.Id, number, ct).ConfigureAwait(false);
        Directory.CreateDirectory(folder);
        // Characters not allowed in file names are replaced by underscores. A name "A/B" becomes
        // "A_B" on systems where '/' is invalid.
        string stem = string.Join("_", project.Name.Split(Path.GetInvalidFileNameChars())).Trim();
        string destination = Unique(folder, version is null ? stem : $"{stem} (version {number})", ".geoproj");
        CloudState.WriteAtomically(destination, bytes);

        // Only the head is linked. An old version is a copy to inspect or revert from: linking a file
        // to it would make the next sync see the cloud as ahead and pull it back.
        if (version is null || version == project.HeadVersion)
        {
            state.Save(new CloudLink(destination, project.Id, project.Name, number, CloudClient.Sha256(bytes), DateTimeOffset.Now, Pending: false));
        }
        return destination;
    }

    /// <summary>Sync every project with a recorded change, returning what happened to each.</summary>
    public async Task<IReadOnlyList<SyncResult>> SyncPendingAsync(string? openPath, CancellationToken ct)
    {
        var results = new List<SyncResult>();
        // Pending links whose file is gone are skipped but kept in the map.
        foreach (CloudLink link in state.Links.Where(l => l.Pending && File.Exists(l.LocalPath)))
        {
            bool isOpen = openPath is not null && string.Equals(Path.GetFullPath(openPath), Path.GetFullPath(link.LocalPath), StringComparison.OrdinalIgnoreCase);
            SyncResult result = await SyncAsync(link.LocalPath, isOpen, ct).ConfigureAwait(false);
            results.Add(result);
            // Once one project is found offline, the rest would be too, so the loop stops. Those
            // left stay pending.
            if (result.Outcome == SyncOutcome.Offline)
            {
                break;
            }
        }
        return results;
    }

    private static string From(CloudVersion? v) => v is null
        ? string.Empty
        : $" (from {(string.IsNullOrWhiteSpace(v.Device) ? "another computer" : v.Device)}, {v.CreatedAt.ToLocalTime():d MMM yyyy HH:mm})";

    private static string Unique(string folder, string stem, string extension)
    {
        string destination = Path.Combine(folder, stem + extension);
        // An existing file is never overwritten. "Map" becomes "Map (2)", then "Map (3)", and so
        // on.
        for (int n = 2; File.Exists(destination); n++)
        {
            destination = Path.Combine(folder, $"{stem} ({n}){extension}");
        }
        return destination;
    }

    /// <summary>Read a file BRIDADEX may be writing right now. FileShare.ReadWrite because the app
    /// keeps the project open; a plain Read would be refused.</summary>
    private static async Task<byte[]> ReadShared(string path, CancellationToken ct)
    {
        // FileShare.Delete also lets the app delete or replace the file while it is being read.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The buffer is sized from the length at open time. If the file grows meanwhile, only that
        // many bytes are read.
        var bytes = new byte[stream.Length];
        await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        return bytes;
    }

    private async Task<SyncResult> Upload(CloudLink link, byte[] bytes, string sha, int baseVersion, CancellationToken ct)
    {
        CloudUpload upload;
        try
        {
            upload = await client.UploadAsync(link.ProjectId, baseVersion, bytes, device, metadataOf(link.LocalPath), ct).ConfigureAwait(false);
        }
        catch (CloudOfflineException exception)
        {
            link = link with { Pending = true };
            state.Save(link);
            return new SyncResult(SyncOutcome.Offline, exception.Message, link);
        }
        // On a conflict the link is kept as it was, including any pending flag, so the change is
        // retried later rather than lost.
        if (upload.Conflict)
        {
            return new SyncResult(SyncOutcome.Conflict, "Project changed in another location.", link);
        }
        // The base is moved to the uploaded content and version. This is what makes the next
        // SyncAsync see both sides as unchanged.
        link = link with { BaseVersion = upload.Version, BaseSha256 = sha, Pending = false, LastSync = DateTimeOffset.Now };
        state.Save(link);
        // The server may report the content as unchanged. That counts as up to date, not as a new
        // upload.
        string what = upload.Unchanged ? "Synced." : $"Synced (cloud version {upload.Version}).";
        return new SyncResult(upload.Unchanged ? SyncOutcome.UpToDate : SyncOutcome.Uploaded, what, link);
    }

    private async Task<SyncResult> TakeCloud(CloudLink link, CloudProject cloud, CancellationToken ct)
    {
        byte[] bytes = await client.DownloadAsync(link.ProjectId, cloud.HeadVersion, ct).ConfigureAwait(false);
        // The backup is made before the file is overwritten. If backing up fails, the local file
        // stays untouched.
        string backup = state.Backup(link.LocalPath);
        CloudState.WriteAtomically(link.LocalPath, bytes);
        // The base hash is taken from the downloaded bytes, so the new local file reads as
        // unchanged on the next sync.
        link = link with { BaseVersion = cloud.HeadVersion, BaseSha256 = CloudClient.Sha256(bytes), Pending = false, LastSync = DateTimeOffset.Now };
        state.Save(link);
        return new SyncResult(SyncOutcome.Downloaded, $"Updated to cloud version {cloud.HeadVersion}. The previous file was kept: {backup}", link, cloud.Head);
    }
}
