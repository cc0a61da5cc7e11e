using System.Globalization;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DalveDex.Infrastructure.Logging;

/// <summary>Serilog configuration for DalveDex.</summary>
public static class LoggingSetup {
    /// <summary>
    /// LogContext property that names the channel of an event. Events without
    /// it fall into the general application log.
    /// </summary>
    public const string ChannelProperty = "DalveDexChannel";

    // {Timestamp:yyyy-MM-dd HH:mm:ss.fff} gives millisecond granularity.
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// 1 GiB per file; when reached, Serilog stops writing to that file until the next roll unless
    /// size rolling is enabled.
    /// </summary>
    private const long MaxFileBytes = 1073741824L;
    private const int RetainedChannelFiles = 14;
    private const int RetainedErrorFiles = 30;

    /// <summary>
    /// Builds the root logger: one file per channel under
    /// <paramref name="logDirectory"/>, daily rolling with a 1 GB limit and 14
    /// files retained by sink, plus the cross-channel error log with 30 files
    /// retained. The caller owns the logger and must dispose it on application exit.
    /// </summary>
    public static Logger Create(string logDirectory, LogEventLevel minimumLevel = LogEventLevel.Information) {
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        // The File sink would fail to open its files without the directory, so it is created
        // first; an existing one is left as is.
        Directory.CreateDirectory(logDirectory);

        LoggerConfiguration config = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.FromLogContext();

        foreach (LogChannel channel in Enum.GetValues<LogChannel>()) {
            // Each lambda gets its own copy of the channel for its filter and file name.
            LogChannel captured = channel;
            // Every event goes to exactly one channel file, since ChannelOf always returns a
            // single channel.
            config = config.WriteTo.Conditional(
                logEvent => ChannelOf(logEvent) == captured,
                sink => sink.File(
                    Path.Combine(logDirectory, FileNameFor(captured) + "-.log"),
                    outputTemplate: OutputTemplate,
                    formatProvider: CultureInfo.InvariantCulture,
                    fileSizeLimitBytes: MaxFileBytes,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: RetainedChannelFiles));
        }

        // The error log is added beside the channel sinks, so an Error event is written both to
        // its channel file and to error-.log.
        return config
            .WriteTo.Logger(inner => inner
                .Filter.ByIncludingOnly(e => e.Level >= LogEventLevel.Error)
                .WriteTo.File(
                    Path.Combine(logDirectory, "error-.log"),
                    outputTemplate: OutputTemplate,
                    formatProvider: CultureInfo.InvariantCulture,
                    fileSizeLimitBytes: MaxFileBytes,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: RetainedErrorFiles))
            .CreateLogger();
    }

    /// <summary>Channel named by an event; the general one when it does not name any.</summary>
    public static LogChannel ChannelOf(LogEvent logEvent) {
        ArgumentNullException.ThrowIfNull(logEvent);
        return logEvent.Properties.TryGetValue(ChannelProperty, out LogEventPropertyValue? value)
               && value is ScalarValue { Value: LogChannel channel }
            ? channel
            : LogChannel.Application;
    }

    /// <summary>
    /// Application and any value without its own case share "application"; a new channel needs a
    /// case here or it writes to that file.
    /// </summary>
    private static string FileNameFor(LogChannel channel) => channel switch {
        LogChannel.Survey => "survey",
        LogChannel.ImportExport => "import-export",
        LogChannel.Cad => "cad",
        LogChannel.Crs => "crs",
        _ => "application"
    };
}
