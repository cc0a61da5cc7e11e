namespace DalveDex.Cloud;

/// <summary>The cloud project a local file is synchronised with; it records what was last agreed on.</summary>
public sealed record CloudLink(
    string LocalPath,
    string ProjectId,
    string ProjectName,
    int BaseVersion,
    string? BaseSha256,
    DateTimeOffset? LastSync,
    bool Pending);
