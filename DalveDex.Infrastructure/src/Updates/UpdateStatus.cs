namespace DalveDex.Infrastructure.Updates;

/// <summary>Result of the update check.</summary>
public enum UpdateStatus {
    /// <summary>
    /// Offline and Error are kept apart so a missing network is not reported as a failed check.
    /// </summary>
    UpToDate,
    UpdateAvailable,
    Offline,
    Error
}

/// <summary>Signature verification state of the manifest.</summary>
public enum SignatureState {
    /// <summary>The manifest carries no signature.</summary>
    NotSigned,
    /// <summary>The signature verifies with an embedded key.</summary>
    Valid,
    /// <summary>There is a signature and it does not verify.</summary>
    Invalid,
    /// <summary>Algorithm or key id that this client does not support.</summary>
    Unsupported
}
