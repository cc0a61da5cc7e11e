/*
 * Builds the Serilog logger from LoggingSetup over a temporary Logs folder and checks where each
 * event ends up. Plain events go to the application file. Events pushed with the Survey channel go
 * to the survey file instead. Errors go to their channel's file and also to the error file.
 */
using DalveDex.Infrastructure.Logging;
using Serilog.Context;

namespace DalveDex.Tests.Infrastructure;

public class LoggingTests
{
    [Fact]
    public void Events_land_in_their_channel_file_and_errors_also_in_the_error_log()
    {
        using var temp = new TempFolder();
        var logs = Path.Combine(temp.Path, "Logs");
        // The logger is disposed before the files are read, so its file sinks have flushed
        // everything written.
        using (var logger = LoggingSetup.Create(logs))
        {
            logger.Information("started");
            // This Debug event must be absent from the application file.
            logger.Debug("too fine to keep");
            using (LogContext.PushProperty(LoggingSetup.ChannelProperty, LogChannel.Survey))
            {
                logger.Information("traverse closed");
                logger.Error("traverse misclosure");
            }
        }

        // Each prefix must match exactly one dated log file.
        string Read(string prefix) => File.ReadAllText(Assert.Single(Directory.GetFiles(logs, prefix + "-*.log")));
        var application = Read("application");
        var survey = Read("survey");
        var errors = Read("error");
        Assert.Contains("[INF] started", application);
        Assert.DoesNotContain("too fine", application);
        Assert.DoesNotContain("traverse", application);
        Assert.Contains("[INF] traverse closed", survey);
        Assert.Contains("[ERR] traverse misclosure", survey);
        Assert.Contains("traverse misclosure", errors);
        Assert.DoesNotContain("started", errors);
    }
}
