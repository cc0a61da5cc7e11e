namespace DalveDex.Licensing;

/// <summary>
/// What the server answers with: the signed token, and the server's own clock. The client's
/// clock is untrusted; the server's is what anchors the anti-rollback record.
/// </summary>
public sealed record LicenseReply(string Token, DateTimeOffset ServerTime);
