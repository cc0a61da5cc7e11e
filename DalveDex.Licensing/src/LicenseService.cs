namespace DalveDex.Licensing;

/// <summary>
/// The licence that the rest of the program talks to. Everything below this class is mechanism;
/// everything the programmer sees is here.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly ILicenseStore store;
    private readonly ILicenseValidator validator;
    private readonly ILicenseActivator activator;
    private readonly IMachineIdentityService machine;
    private readonly Version version;
    private readonly Func<DateTimeOffset> clock;

    public LicenseService(
        ILicenseStore store,
        ILicenseValidator validator,
        ILicenseActivator activator,
        IMachineIdentityService machine,
        Version version,
        Func<DateTimeOffset>? clock = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.validator = validator ?? throw new ArgumentNullException(nameof(validator));
        this.activator = activator ?? throw new ArgumentNullException(nameof(activator));
        this.machine = machine ?? throw new ArgumentNullException(nameof(machine));
        this.version = version ?? throw new ArgumentNullException(nameof(version));
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);

        Current = LicenseState.None;
    }

    public LicenseState Current { get; private set; }

    public event EventHandler<LicenseState>? Changed;

    public string? InstalledToken => store.ReadToken();

    public string MachineId => machine.MachineId();

    public string ShortMachineId
    {
        get
        {
            var id = MachineId;
            return id.Length <= 16 ? id : id[..16] + "…";
        }
    }

    public ServerConnection Connection => activator switch
    {
        { IsConfigured: false } => ServerConnection.NotConfigured,
        HttpLicenseActivator http => http.Connection,
        _ => ServerConnection.NotChecked,
    };

    public TimeSpan TimeUntilExpiry(LicenseClaims claims)
    {
        var now = Now(record: false);
        // Measured from IssuedAt when the anchored clock is still before issue, so a token issued
        // ahead of local time never reports more than its full term.
        return claims.ExpiresAt - (now < claims.IssuedAt ? claims.IssuedAt : now);
    }

    /// <summary>
    /// Rounded up, so any part of a day counts as a whole one: 0.2 days left shows 1, and 1.5 days
    /// past expiry shows -1.
    /// </summary>
    public int? DaysLeft => Current.Claims is { } claims
        ? (int)Math.Ceiling((claims.ExpiresAt - Now(record: false)).TotalDays)
        : null;

    public string? ExpiryWarning
    {
        get
        {
            // Null unless the state is usable and at most seven days remain, so an unusable or
            // unlicensed state never shows a warning.
            if (!Current.IsUsable || DaysLeft is not { } days || days > 7) return null;
            // Zero or negative days means expiry has passed but the state is still usable, as in
            // the expiry grace.
            return days <= 0
                ? "Your BRIDADEX license has expired. Renew to keep exporting; your projects stay available."
                : $"Your BRIDADEX license expires in {days} day{(days == 1 ? "" : "s")}.";
        }
    }

    public LicenseState Check()
    {
        // This call records the time, so every check can move the high-water mark forward.
        return Publish(validator.Validate(store.ReadToken(), MachineId, Now(), version));
    }

    public async Task<LicenseState> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);

        // The key is trimmed before sending, so pasted surrounding whitespace does not fail
        // activation.
        var reply = await activator.ActivateAsync(licenseKey.Trim(), MachineId, cancellationToken).ConfigureAwait(false);
        return InstallTrusted(reply);
    }

    public LicenseState InstallToken(string token)
    {
        var result = validator.Validate(token, MachineId, Now(), version);

        // Install what we were given even when it is expiring or expired: "parking" such a token
        // is how a customer keeps their projects openable. We never install a token that is
        // invalid, unlicensed or does not belong to this machine.
        var parkable = !string.IsNullOrWhiteSpace(token)
            && result.Claims is not null
            && result.Status is not (LicenseStatus.Unlicensed or LicenseStatus.WrongMachine or LicenseStatus.InvalidSignature);

        if (!parkable) return result;

        store.WriteToken(token.Trim());

        return Publish(result);
    }

    private LicenseState InstallTrusted(LicenseReply reply)
    {
        // A token the validator rejects is not stored, but the anchor below can still move if
        // claims came back with a close server time.
        var result = InstallToken(reply.Token);

        // Anchor the anti-rollback record to the SERVER's clock, but only when the reply is
        // plausibly current. A reply we cannot tell is current must not move the anchor — a
        // forged future timestamp must never permanently strand the installation.
        if (result.Claims is { } claims && (reply.ServerTime - claims.IssuedAt).Duration() <= TimeSpan.FromMinutes(10))
            Trust(reply.ServerTime);

        return result;
    }

    public async Task<LicenseState> RefreshAsync(CancellationToken cancellationToken)
    {
        var token = store.ReadToken();
        // Refresh needs a stored token to send, so it throws here rather than asking the server
        // with nothing.
        if (string.IsNullOrEmpty(token)) throw new LicensingException("BRIDADEX is not activated on this computer.");
        var reply = await activator.RefreshAsync(token, MachineId, cancellationToken).ConfigureAwait(false);

        return InstallTrusted(reply);
    }

    public async Task<LicenseState> DeactivateAsync(CancellationToken cancellationToken)
    {
        var token = store.ReadToken();
        // With no stored token the server call is skipped, but the local delete and publish still
        // happen.
        if (!string.IsNullOrEmpty(token))
            await activator.DeactivateAsync(token, MachineId, cancellationToken).ConfigureAwait(false);

        // The local token is deleted only after the server call returns; if that call throws, the
        // token stays installed.
        store.DeleteToken();
        return Publish(LicenseState.None);
    }

    // --- the clock, anchored -----------------------------------------------

    private DateTimeOffset Now(bool record = true)
    {
        var now = clock();

        // A clock set backwards is rejected by using the latest time we have ever seen.
        var lastSeen = store.ReadLastSeen();
        // When the stored mark is ahead of the clock, that mark is returned and nothing is
        // written, so the mark never moves backwards.
        if (lastSeen is { } seen && seen > now) return seen;

        // With record false nothing is written, so read-only properties such as DaysLeft never
        // touch the store.
        if (record && (lastSeen is null || now - lastSeen.Value >= TimeSpan.FromSeconds(30)))
            store.WriteLastSeen(now);
        // Moving the high-water mark costs a store write. It does not need to be exact, so it
        // moves at most every thirty seconds.

        return now;
    }

    private void Trust(DateTimeOffset serverTime)
    {
        // The anchor only moves forward; an older server time is ignored.
        if (store.ReadLastSeen() is not { } seen || serverTime > seen) store.WriteLastSeen(serverTime);
    }

    private LicenseState Publish(LicenseState state)
    {
        // Changed fires only when the new state differs from the current one by record equality,
        // so repeated identical checks raise no event.
        var changed = state != Current;
        Current = state;

        if (changed) Changed?.Invoke(this, state);
        return state;
    }
}

/// <summary>
/// The names by which other code asks what it is allowed to do.
/// These are the names the server sends.
/// </summary>
public static class LicenseCapabilities
{
    // These are the exact names the server sends. Do not normalise or alias them.
    public const string NormalSurveying = "NormalSurveying";
    public const string ControlMapping = "ControlMapping";
    public const string ControlDatabase = "ControlDatabase";
    public const string ControlNetworkTools = "ControlNetworkTools";
    public const string Cloud = "Cloud";
    public const string OcrImport = "OcrImport";
    public const string CadImport = "CadImport";

    // Capabilities added later.
    public const string ParcelReport = "ParcelReport";
    public const string CompositePlotter = "CompositePlotter";
    public const string EstateLayout = "EstateLayout";

    public static readonly IReadOnlyList<string> AddedLater =
    [
        ParcelReport,
        CompositePlotter,
        EstateLayout,
    ];
}
