namespace DalveDex.Infrastructure.Updates;

/// <summary>What the update prompt has done in this run of the program; nothing is saved.</summary>
public static class UpdateSessionState {
    /// <summary>Set when the user dismisses the update prompt; no further prompt this session.</summary>
    public static bool IsDismissedThisSession { get; set; }

    public static bool HasPromptedThisSession { get; private set; }

    public static void MarkPromptedThisSession() => HasPromptedThisSession = true;
}
