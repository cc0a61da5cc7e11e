using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using DalveDex.Core.Precision;
using DalveDex.Data.ControlDatabase;
using DalveDex.Desktop.Licensing;
using DalveDex.Desktop.Themes;
using DalveDex.Desktop.ViewModels;
using DalveDex.Desktop.Views;
using DalveDex.Export.Templates;
using DalveDex.Infrastructure;
using DalveDex.Infrastructure.Logging;
using DalveDex.Infrastructure.Updates;
using DalveDex.Core.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace DalveDex.Desktop;

public partial class App : System.Windows.Application
{
    private IHost? host;
    private Serilog.Core.Logger? serilogLogger;
    private ILogger<App>? log;
    private bool reporting;

    [LoggerMessage(Level = LogLevel.Information,
        Message = "GEO3NEX starting. User data at {root}.")]
    private static partial void LogStarting(ILogger logger, string root);

    [LoggerMessage(Level = LogLevel.Information, Message = "GEO3NEX exiting.")]
    private static partial void LogExiting(ILogger logger);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "Unhandled UI exception. Error ID {errorId}. Recent steps: {steps}")]
    private static partial void LogUnhandled(ILogger logger, string errorId, Exception exception, string steps);

    [LoggerMessage(Level = LogLevel.Critical,
        Message = "Unhandled exception on a background thread; the process is ending. Recent steps: {steps}")]
    private static partial void LogFatal(ILogger logger, Exception exception, string steps);

    [LoggerMessage(Level = LogLevel.Error, Message = "Contained error: {what}")]
    private static partial void LogContained(ILogger logger, string what, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Step: {step}")]
    private static partial void LogStep(ILogger logger, string step);

    public App() : this(startShell: true)
    {
    }

    /// <summary>
    /// Constructor that accepts startShell=false so the App can be instantiated without
    /// OnStartup opening the shell. The public parameterless ctor always starts the shell.
    /// </summary>
    internal App(bool startShell)
    {
        this.startShell = startShell;
    }

    private readonly bool startShell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // With startShell false the application object exists but creates no folders, host,
        // logging or windows.
        if (!startShell) return;

        var userPaths = AppPaths.CreateDefault();

        // The migration is additive and never deletes the old folder.
        var migrated = 0;
        // A missing or inaccessible legacy folder leaves migrated at 0, so startup continues and
        // no migration notice is shown.
        try { migrated = AppPaths.MigrateLegacyData(AppPaths.LegacyRoot(), userPaths.Root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Runs after the migration so the folders are ensured to exist whether or not anything was
        // copied.
        userPaths.EnsureCreated();

        // Detached: a signature check that waits on the thread the window is built on
        // would make the window wait for it. Only ever write to the security log.
        _ = Task.Run(() =>
        {
            try
            {
                var programPath = Environment.ProcessPath;
                if (programPath is { Length: > 0 })
                {
                    var signature = AuthenticodeVerifier.Check(programPath);
                    // Advisory: an invalid signature is recorded rather than refused.
                    if (signature.State == SignatureState.Invalid)
                        SecurityLog.Record("program-signature-invalid",
                            "The program file's digital signature does not verify.");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or System.Runtime.InteropServices.COMException)
            {
                // An unreadable signature is not evidence of tampering.
            }
        });

        SurveyPlanViewModel.TemplateLibrary = new SheetTemplateLibrary(userPaths.Templates);

        // The official catalogue is opened from its packaged read-only location and the
        // installation writes only through the separate user-owned working store.
        ControlDatabaseViewModel.ConfigureDatabase(() => new ControlDatabaseService(
            new ControlDatabaseStore(Path.Combine(userPaths.Root, "ControlDatabase.sqlite"), readOnly: false),
            new ControlDatabaseStore(ControlDatabaseService.OfficialPath(AppContext.BaseDirectory), readOnly: true)));

        // Every ILogger in the application lands in the Serilog log under the user's Logs folder.
        serilogLogger = LoggingSetup.Create(userPaths.Logs, Serilog.Events.LogEventLevel.Information);
        host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddSerilog(serilogLogger);
            })
            .ConfigureServices(services =>
            {
                services.AddSingleton(userPaths);
                services.AddSingleton(PrecisionPolicy.Default);
                services.AddSingleton<RecentProjects>();
                services.AddSingleton(_ => new ThemeManager(Resources.MergedDictionaries, userPaths.Settings));
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            })
            .Build();

        // Subscribed before the logger is resolved; until log is set the handler still marks the
        // exception handled but writes nothing.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        log = host.Services.GetRequiredService<ILogger<App>>();
        LogStarting(log, userPaths.Root);

        // Breadcrumbs and contained errors written anywhere in the application now land in
        // this log.
        var crashLogger = log;
        AppDiagnostics.BreadcrumbSink = step => LogStep(crashLogger, step);
        AppDiagnostics.ErrorSink = (what, ex) => LogContained(crashLogger, what, ex);

        // A background worker that fails without touching the dispatcher ends the process with
        // no traceback at all.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // log is null before the host is built and after OnExit, so a failure then is not
            // logged but the flush still runs.
            if (log is { } fatalLog)
            {
                LogFatal(fatalLog,
                    args.ExceptionObject as Exception
                    ?? new InvalidOperationException(Convert.ToString(args.ExceptionObject, CultureInfo.InvariantCulture)),
                    string.Join(" | ", AppDiagnostics.RecentBreadcrumbs));
            }

            // Flush before .NET terminates the process; Serilog's background queue otherwise holds the line.
            Serilog.Log.CloseAndFlush();
            serilogLogger?.Dispose();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            if (log is { } taskLog)
                LogContained(taskLog, "A background task failed and nobody waited for it.", args.Exception);
            // Marking it observed keeps an unobserved task failure from escalating into a
            // process-ending exception.
            args.SetObserved();
        };

        // Applied before the licence dialog so it already shows the saved theme.
        host.Services.GetRequiredService<ThemeManager>().ApplySaved();

        // A valid licence is required before the main window can open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!StartupLicensing.Show())
        {
            Shutdown();
            return;
        }
        AppLicense.Start();
        var mainWindow = host.Services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        // Once the main window is assigned, closing it is what ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        try
        {
            mainWindow.Show();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
            or NotSupportedException
            or System.Runtime.InteropServices.COMException)
        {
            // The window icon can be rejected at show time; show the window without it.
            LogContained(
                host.Services.GetRequiredService<ILogger<App>>(),
                "The main window could not use its icon; shown without it.",
                ex);
            // Retries the show with no icon; a second failure is not caught here and reaches the
            // dispatcher handler.
            mainWindow.Icon = null;
            mainWindow.Show();
        }

        // Shown only after the main window is up so the notice has an owner and appears once per
        // migration.
        if (migrated > 0)
        {
            MessageBox.Show(mainWindow,
                $"Your settings from DalveDex were copied to {userPaths.Root}." +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"The old folder ({AppPaths.LegacyRoot()}) was left unchanged; you can remove it yourself when you no longer need it.",
                ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // log is cleared so the exit message is written once and later handlers stop writing to a
        // disposed logger.
        if (log is not null)
        {
            LogExiting(log);
            log = null;
        }
        // The host is disposed before the Serilog logger because its logging providers still write
        // into it.
        host?.Dispose();
        host = null;
        serilogLogger?.Dispose();
        serilogLogger = null;
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The first 8 hex characters of a new GUID, upper-cased, give a short ID such as
        // "3F9A0C1B" that the user can quote and that matches the logged entry.
        var errorId = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        if (log is not null)
        {
            LogUnhandled(log, errorId, e.Exception, string.Join(" | ", AppDiagnostics.RecentBreadcrumbs));
        }
        // Marking the exception handled keeps the application running after any UI-thread error;
        // without it WPF would end the process.
        e.Handled = true;
        // Guards against re-entry: showing the message box pumps the dispatcher, so a second
        // failure raised while it is open is logged but does not stack another dialog.
        if (reporting)
        {
            return;
        }

        reporting = true;
        try
        {
            // Releases any mouse capture held by the failing control, which could otherwise keep
            // the message box from receiving clicks.
            Mouse.Capture(null);
            ShowProblem(errorId);
        }
        finally
        {
            reporting = false;
        }
    }

    private static void ShowProblem(string errorId)
    {
        MessageBox.Show(
            "GEO3NEX hit an unexpected problem and stopped what it was doing.\n\n" + "Error ID: " + errorId + "\n\n" + "Your work has not been closed. The technical details were written to the error log.",
            ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
