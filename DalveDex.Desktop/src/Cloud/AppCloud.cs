using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DalveDex.Cloud;
using DalveDex.Core;
using DalveDex.Data.Project;
using DalveDex.Desktop.Licensing;
using DalveDex.Licensing;

namespace DalveDex.Desktop.Cloud;

/// <summary>
/// One Cloud service object the user interface shares.
/// </summary>
/// <remarks>
/// <para>
/// Everything Cloud goes through here: the client with its bearer token, the record of projects
/// this computer has, and the monitor that keeps them together. Keeping one of each means the
/// status word, the Cloud menu and the team page agree.
/// </para>
/// <para>
/// The session survives the process, so a colleague who signed in this morning is still signed
/// in this afternoon; the token is stored encrypted for the current Windows user. Sign-out asks
/// the service to revoke it first, so a token taken off this computer does not go on working.
/// </para>
/// </remarks>
internal static class AppCloud
{
    private static System.Windows.Threading.DispatcherTimer? _timer;

    private static readonly SemaphoreSlim Busy = new(1, 1);

    /// <summary>The shared client.</summary>
    public static CloudClient Client { get; }

    /// <summary>The per-computer record.</summary>
    public static CloudState State { get; }

    /// <summary>The monitor.</summary>
    public static CloudSync Sync { get; }

    static AppCloud()
    {
        // An environment variable can point the state folder elsewhere; an unset or empty value
        // falls back to LocalApplicationData under BRIDADEX\Cloud.
        var folder = Environment.GetEnvironmentVariable("BRIDADEX_CLOUD_FOLDER");
        State = new CloudState(
            string.IsNullOrEmpty(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIDADEX", "Cloud")
                : folder,
            new DpapiProtector());
        Client = new CloudClient(CloudClient.Server())
        {
            // Read at call time, so a licence installed after launch is the one presented.
            LicenseToken = () => AppLicense.Service.InstalledToken,
            // Even a request that leaked past the command's gate is denied here, in the language
            // the shell already speaks.
            Authorise = () =>
            {
                if (!AppLicense.Allows(LicensedFeature.Cloud))
                {
                    throw new CloudException(LicenseGate.Denial(LicensedFeature.Cloud))
                    {
                        Status = 403,
                        LicenseRequired = true,
                    };
                }
            },
        };
        // Metadata is passed as a method group, so every project the monitor sends is described
        // the same way whatever the caller.
        Sync = new CloudSync(Client, State, Environment.MachineName, Metadata);
        // A saved session is restored without contacting the service; a token that has expired
        // only shows up later as a 401 during sync.
        if (State.LoadSession() is { } session)
        {
            Client.Token = session.Item1;
            Account = session.Item2;
        }
        Status = Account is null ? CloudStatus.SignedOut : CloudStatus.Connected;
    }

    /// <summary>Raised whenever the state the shell presents changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>The signed-in account, or <see langword="null"/> while signed out.</summary>
    public static CloudAccount? Account { get; private set; }

    /// <summary>Where the monitor currently stands.</summary>
    public static CloudStatus Status { get; private set; }

    /// <summary>What to present next.</summary>
    public static string Message { get; private set; } = string.Empty;

    /// <summary>Tells the shell that a synchronise result needs the surveyor's details.</summary>
    public static Action<SyncResult>? NeedsSurveyor { get; set; }

    /// <summary>The path of the project the shell has open, or <see langword="null"/> when none is.</summary>
    public static Func<string?> OpenProject { get; set; } = () => null;

    /// <summary>Starts the periodic monitor.</summary>
    /// <remarks>
    /// Five minutes is short enough that someone at the next desk sees a change without being told
    /// to look.
    /// </remarks>
    public static void Start()
    {
        // A private build never starts the timer, and the first sync below is never run either.
        if (BuildChannel.IsPrivate)
        {
            return;
        }

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // ConfigureAwait(true) keeps the continuation on the dispatcher, so Set and the Changed
        // handlers run on the UI thread.
        _timer.Tick += async (_, _) => await SyncOpenAsync(quiet: true).ConfigureAwait(true);
        _timer.Start();
        // Runs one pass straight away instead of waiting five minutes for the first tick; the task
        // is discarded because SyncOpenAsync catches its own cloud and file errors.
        _ = SyncOpenAsync(quiet: true);
    }

    /// <summary>Stores a session that signed in on another page.</summary>
    public static void SignedIn(CloudAccount account)
    {
        Account = account;
        // Assumes the other page has already placed the token on Client; it is saved together with
        // the account so both come back together at the next start.
        State.SaveSession(Client.Token!, account);
        Set(CloudStatus.Connected, $"Signed in as {account.Email}.");
        _ = SyncOpenAsync(quiet: true);
    }

    /// <summary>Asks the service to end this computer's session, then forgets it.</summary>
    public static async Task SignOutAsync()
    {
        try
        {
            await Client.SignOutAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (CloudException)
        {
            // A session the service has already forgotten is as signed out as one it has not been
            // asked about yet.
        }

        // Cleared whether or not the revoke call succeeded, so a failed request to the service
        // never leaves the computer still signed in.
        State.ClearSession();
        Account = null;
        Set(CloudStatus.SignedOut, "Signed out.");
    }

    /// <summary>Synchronises the open project now.</summary>
    /// <remarks>
    /// Guarded against itself: the timer and a manual request overlapping would otherwise both
    /// hash the same file and both write the same project, which the second write would make look
    /// like a conflict it did not find.
    /// </remarks>
    public static async Task<SyncResult?> SyncOpenAsync(bool quiet)
    {
        // A private build skips only the quiet timer and sign-in passes; a manual request with
        // quiet false still goes through.
        if (BuildChannel.IsPrivate && quiet)
        {
            return null;
        }

        // Checked before the account and the busy gate, so an unlicensed install reports
        // NotLicensed even while signed out and never takes the lock.
        if (!AppLicense.Allows(LicensedFeature.Cloud))
        {
            // No network attempt to discover it - the product already knows the answer.
            Set(CloudStatus.NotLicensed, LicenseGate.Denial(LicensedFeature.Cloud));
            return null;
        }

        if (Account is null || Client.Token is null)
        {
            Set(CloudStatus.SignedOut, string.Empty);
            return null;
        }

        // A zero timeout means an overlapping pass returns null at once instead of queueing behind
        // the running one, so a tick that lands during a manual sync is simply skipped.
        if (!await Busy.WaitAsync(0).ConfigureAwait(true))
        {
            return null;
        }

        try
        {
            string? open = OpenProject();

            Set(CloudStatus.Synchronizing, "Synchronizing…");
            // Pending work for other projects is pushed before the open one is looked at, so it is
            // sent even when nothing is open or the open project is not linked.
            await Sync.SyncPendingAsync(open, CancellationToken.None).ConfigureAwait(true);

            // With nothing linked to sync, a cheap usage call still decides between Connected and
            // Offline, so the status word means something while idle.
            if (open is null || State.LinkFor(open) is null)
            {
                bool reachable = await Reachable().ConfigureAwait(true);
                Set(reachable ? CloudStatus.Connected : CloudStatus.Offline,
                    reachable ? "Connected." : "BRIDADEX Cloud cannot be reached; work continues on this computer.");
                return null;
            }

            var result = await Sync.SyncAsync(open, true, CancellationToken.None).ConfigureAwait(true);
            // A sync that finds no session shows as signed out; a licence refusal arrives as a
            // CloudException carrying LicenseRequired and shows NotLicensed below.
            CloudStatus status = result.Outcome switch
            {
                SyncOutcome.Offline => CloudStatus.Offline,
                SyncOutcome.Conflict => CloudStatus.Conflict,
                SyncOutcome.SignedOut => CloudStatus.SignedOut,
                SyncOutcome.NotLinked => CloudStatus.Connected,
                _ => CloudStatus.Synced,
            };
            Set(status, result.Message);
            // A newer cloud version and a conflict both go to the shell, so the surveyor decides
            // whether to take the cloud's copy or how to settle the clash.
            if (result.Outcome is SyncOutcome.CloudNewer or SyncOutcome.Conflict)
            {
                NeedsSurveyor?.Invoke(result);
            }

            return result;
        }
        catch (CloudException ex)
        {
            if (ex.LicenseRequired)
            {
                Set(CloudStatus.NotLicensed, ex.Message);
            }
            else if (ex.Status == 401)
            {
                // A 401 means the stored token is no longer accepted, so it is wiped from disk
                // too; leaving it there would bring the same dead session back at the next launch.
                State.ClearSession();
                Account = null;
                Set(CloudStatus.SignedOut, "Your BRIDADEX Cloud session ended. Sign in again.");
            }
            else
            {
                Set(CloudStatus.Offline, ex.Message);
            }

            return null;
        }
        catch (IOException ex)
        {
            // The project file could not be read, so this pass writes nothing and says what
            // happened, rather than the timer-tick handler losing the exception.
            Set(CloudStatus.Connected, $"The project file could not be read for synchronising: {ex.Message}");
            return null;
        }
        finally
        {
            // Only reached once WaitAsync has succeeded, so every release pairs with exactly one
            // acquire and the count never goes above one.
            Busy.Release();
        }
    }

    /// <summary>Reads the project's name, client, surveyor and coordinate system for the service's own records.</summary>
    /// <remarks>
    /// Best-effort: a project file this version cannot read, or one that is not a project at all,
    /// still syncs by its name and hash and simply shows what that says.
    /// </remarks>
    public static IReadOnlyDictionary<string, string> Metadata(string path)
    {
        // The file name goes in first, so even a project that fails to load still has a name when
        // it is sent.
        var metadata = new Dictionary<string, string>
        {
            ["name"] = Path.GetFileNameWithoutExtension(path),
        };
        try
        {
            SurveyProject project = ProjectStore.Load(path);
            var m = project.Metadata;
            PlanSettings? plan = m.PlanSettings;
            metadata["name"] = m.Name;
            metadata["client"] = m.Client;
            metadata["location"] = m.Location;
            // The surveyor on the plan settings wins when it is non-empty; an empty one falls back
            // to the project's own surveyor. planNumber below follows the same rule.
            metadata["surveyor"] = plan?.Surveyor is { Length: > 0 } authorisedBy ? authorisedBy : m.Surveyor;

            // The split the plan itself makes, so the team sheet says the same thing the title
            // block does.
            metadata["firm"] = plan?.SurveyFirm ?? string.Empty;
            metadata["crs"] = m.CoordinateSystem;
            metadata["paper"] = plan?.Paper ?? string.Empty;
            metadata["scale"] = plan?.Scale ?? string.Empty;
            metadata["planNumber"] = plan?.PlanNumber is { Length: > 0 } planNumber ? planNumber : m.PlanNumber;
            // Invariant culture keeps the count and the round-trip "O" timestamp the same on every
            // regional setting, so the service reads them the same way.
            metadata["points"] = project.Points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            metadata["modified"] = m.Modified.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or FormatException)
        {
            // Best-effort: the name from the path stands.
        }

        return metadata;
    }

    /// <summary>Whether the service answers at all.</summary>
    private static async Task<bool> Reachable()
    {
        try
        {
            // Any CloudException other than the offline one is not caught here; it reaches the
            // handler in SyncOpenAsync.
            await Client.UsageAsync(CancellationToken.None).ConfigureAwait(true);
            return true;
        }
        catch (CloudOfflineException)
        {
            return false;
        }
    }

    /// <summary>Changes the presented state and tells the shell to present it.</summary>
    public static void Set(CloudStatus status, string message)
    {
        Status = status;
        Message = message;
        // The sender is null because the class is static; handlers should read Status and Message
        // again rather than rely on the sender.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>What the status word the shell shows holds now.</summary>
    public static string StatusText => Status switch
    {
        CloudStatus.SignedOut => "Cloud: Signed out",
        CloudStatus.Offline => "Cloud: Offline",
        CloudStatus.NotLicensed => "Cloud: Not in your licence",
        CloudStatus.Synchronizing => "Cloud: Synchronizing…",
        CloudStatus.Synced => "Cloud: Synced",
        CloudStatus.Conflict => "Cloud: Conflict",
        _ => "Cloud: Connected",
    };

    /// <summary>Keeps the device token at rest behind the one user account this computer knows.</summary>
    /// <remarks>
    /// DPAPI inlined rather than a package for the one call this needs; the entropy keeps the blob
    /// from decrypting as anything else.
    /// </remarks>
    private sealed class DpapiProtector : ISecretProtector
    {
        private static readonly byte[] Entropy = "BRIDADEX Cloud session"u8.ToArray();

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref Blob dataIn,
            string? description,
            ref Blob entropy,
            nint reserved,
            nint prompt,
            int flags,
            out Blob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref Blob dataIn,
            nint description,
            ref Blob entropy,
            nint reserved,
            nint prompt,
            int flags,
            out Blob dataOut);

        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint handle);

        public byte[] Protect(byte[] data) => Run(data, protect: true);

        public byte[] Unprotect(byte[] data) => Run(data, protect: false);

        private static byte[] Run(byte[] data, bool protect)
        {
            var input = Blob.Of(data);
            var entropy = Blob.Of(Entropy);
            try
            {
                // Flag 1 is CRYPTPROTECT_UI_FORBIDDEN: DPAPI must never raise a prompt, since this
                // can run from the timer with no one at the keyboard.
                bool ok = protect
                    ? CryptProtectData(ref input, null, ref entropy, 0, 0, 1, out Blob output)
                    : CryptUnprotectData(ref input, 0, ref entropy, 0, 0, 1, out output);
                if (!ok)
                {
                    // Read straight after the call, because SetLastError on the import only keeps
                    // the code until the next marshalled call.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                // The output buffer belongs to DPAPI, so it is copied into managed memory and then
                // handed back with LocalFree, not FreeHGlobal.
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                LocalFree(output.Data);
                return result;
            }
            finally
            {
                // The input and entropy buffers were made with AllocHGlobal in Blob.Of, so they
                // are freed here whether the call succeeded or threw.
                Marshal.FreeHGlobal(input.Data);
                Marshal.FreeHGlobal(entropy.Data);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Blob
        {
            public int Size;
            public nint Data;

            public static Blob Of(byte[] bytes)
            {
                // Allocates at least one byte so an empty array still gets a real buffer that
                // FreeHGlobal can release; Size stays zero, so the native side reads nothing from
                // it.
                var blob = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
                Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
                return blob;
            }
        }
    }
}
