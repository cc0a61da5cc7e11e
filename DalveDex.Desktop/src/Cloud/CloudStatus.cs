namespace DalveDex.Desktop.Cloud;

/// <summary>The connection and synchronisation state of cloud storage.</summary>
public enum CloudStatus { SignedOut, Connected, Offline, NotLicensed, Synchronizing, Synced, Conflict }
