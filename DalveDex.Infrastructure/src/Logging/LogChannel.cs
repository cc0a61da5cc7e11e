namespace DalveDex.Infrastructure.Logging;

/// <summary>
/// Log channel; each channel is one log file per day.
/// Owned by this layer (core may not depend on logging): the channel is
/// infrastructure, never business, and the core does not act as a sink either.
/// </summary>
public enum LogChannel {
    /// <summary>
    /// Application is the fallback for events with no channel, so it keeps its position and file
    /// name.
    /// </summary>
    Application,
    Survey,
    ImportExport,
    Cad,
    Crs
}
