using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Export;
using DalveDex.Infrastructure;
using DalveDex.Layout;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Drives the export dialog: what is being exported, where it is going and how
/// far along it has got.
/// </summary>
/// <remarks>
/// <para>
/// The export itself rasterises or tessellates the whole sheet set, so
/// <see cref="ExportAsync"/> runs it on the thread pool and reports its progress
/// to the dialog.
/// </para>
/// <para>
/// The file format is chosen here, from <see cref="SelectedFormat"/>. The
/// presentation options that define the sheet set are fixed by <see cref="Document"/>
/// and summarised for the dialog rather than editable a second time.
/// </para>
/// </remarks>
public sealed partial class ExportViewModel : ObservableObject
{
    private readonly PlanDocument document;
    private readonly ExportMetadata metadata;

    // The path suggested when the dialog was opened, or empty when there was none.
    public string ProjectPath { get; } = string.Empty;

    [ObservableProperty]
    private ExportFormat selectedFormat;

    [ObservableProperty]
    private double selectedResolution = 300;

    [ObservableProperty]
    private DxfSurveyUnits selectedSurveyUnits;

    [ObservableProperty]
    private bool includeModelSpace = true;

    [ObservableProperty]
    private bool includePaperSpace = true;

    /// <summary>Open a DXF in its registered application once its export has succeeded.</summary>
    [ObservableProperty]
    private bool openDxfAfterExport;

    [ObservableProperty]
    private bool useNominalTextHeight;

    // Where the DXF preferences are saved when they change, or null when they are not saved.
    private string? settingsPath;

    [ObservableProperty]
    private string? outputPath;

    [ObservableProperty]
    private bool isIdle = true;

    [ObservableProperty]
    private double progressFraction;

    [ObservableProperty]
    private string progressStage = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private bool failed;

    public ExportViewModel(PlanDocument document, ExportMetadata metadata, string? suggestedPath)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(metadata);
        this.document = document;
        this.metadata = metadata;

        // The suggested path may be null, and that leaves CanExport false until a target is
        // chosen.
        OutputPath = suggestedPath;
        ProjectPath = suggestedPath ?? string.Empty;
    }

    /// <summary>The formats that can be chosen, in the order they are offered.</summary>
    public static IReadOnlyList<ExportFormat> Formats { get; } =
        [ExportFormat.Pdf, ExportFormat.Dxf, ExportFormat.Kml, ExportFormat.Kmz, ExportFormat.Png];

    /// <summary>Common output resolutions, in dots per inch.</summary>
    public static IReadOnlyList<double> Resolutions { get; } = [96, 150, 300, 600, 1200];

    /// <summary>
    /// These are the unit choices the DXF options offer, in this order.
    /// </summary>
    public static IReadOnlyList<DxfSurveyUnits> SurveyUnits { get; } =
        [DxfSurveyUnits.Metres, DxfSurveyUnits.Feet];

    /// <summary>The document that will be rendered.</summary>
    public PlanDocument Document => document;

    public ExportMetadata Metadata => metadata;

    /// <summary>The printed sheet, as a sentence for the dialog.</summary>
    public string PaperSummary => $"{document.Layout.Paper.Name} {document.Layout.Orientation.ToString().ToLowerInvariant()}, "
                                + $"{document.Layout.Page.Width:F0} × {document.Layout.Page.Height:F0} mm";

    /// <summary>The scale every sheet carries.</summary>
    public string ScaleSummary => document.Layout.Scale.Scale.ToString();

    /// <summary>How many sheets the export will write.</summary>
    public string SheetSummary => document.SheetCount == 1
        ? "One sheet"
        : $"{document.SheetCount} sheets, the schedules continuing after the plan";

    /// <summary>True when the chosen format is a raster, which takes a single resolution.</summary>
    public bool ShowsResolution => SelectedFormat == ExportFormat.Png;

    /// <summary>True when the chosen format is DXF, which takes survey units and paper-space choices.</summary>
    public bool ShowsCadOptions => SelectedFormat == ExportFormat.Dxf;

    /// <summary>The extension the chosen format writes, so picking a PDF renames a PNG target.</summary>
    public string Extension => SelectedFormat switch
    {
        ExportFormat.Pdf => ".pdf",
        ExportFormat.Dxf => ".dxf",
        ExportFormat.Kml => ".kml",
        ExportFormat.Kmz => ".kmz",
        _ => ".png"
    };

    /// <summary>The save-dialog filter for <paramref name="format"/>, which makes Explorer complete the name with the right extension.</summary>
    public static string FilterFor(ExportFormat format) => format switch
    {
        ExportFormat.Pdf => "PDF document (*.pdf)|*.pdf",
        ExportFormat.Dxf => "DXF drawing (*.dxf)|*.dxf",
        ExportFormat.Kml => "KML (Google Earth) (*.kml)|*.kml",
        ExportFormat.Kmz => "KMZ (Google Earth, compressed) (*.kmz)|*.kmz",
        _ => "PNG image (*.png)|*.png"
    };

    public string FileFilter => FilterFor(SelectedFormat);

    /// <summary>True while an export is running, which the dialog reads as "in flight".</summary>
    public bool IsBusy => !IsIdle;

    public bool CanExport => IsIdle && !string.IsNullOrWhiteSpace(OutputPath);

    /// <summary>
    /// Confirms replacing an existing file, returning false to back off and leave
    /// it. Set by the window; left null, an existing file is never replaced.
    /// </summary>
    public Func<string, bool>? ConfirmReplace { get; set; }

    /// <summary>Takes the DXF preferences from the settings store, and remembers where to save changes.</summary>
    public void UseSettings(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Reading the two checkboxes fires their on-changed hook, and with the path
        // still set that would write the very values just read.
        settingsPath = null;
        UserSettings settings = UserSettings.Load(path);
        OpenDxfAfterExport = settings.OpenDxfAfterExport;
        UseNominalTextHeight = settings.UseNominalDxfTextHeight;
        // The path is restored only after both reads, so later toggles by the user are saved.
        settingsPath = path;
    }

    /// <summary>Shown when the export succeeded but Windows had no application registered for DXF.</summary>
    public const string NoDxfApplication =
        "DXF exported successfully, but no application is registered to open DXF files.";

    /// <summary>
    /// Asks Windows to open the finished export when the user has asked it to, and explains in the dialog
    /// when there is nothing to open it with. Opening can fail quietly: the export is still sitting in its
    /// folder, and saying why is more use than a silent miss.
    /// </summary>
    /// <param name="launch">Opens one file in its registered application, answering false when Windows has none, so the dialog can say that.</param>
    /// <remarks>Empty when there is nothing to report, which the dialog leaves alone.</remarks>
    public string OpenAfterExport(ExportResult result, Func<string, bool> launch)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(launch);

        // Nothing is opened after a failure, for a format other than DXF, or when the preference
        // is off.
        if (!result.Succeeded || SelectedFormat != ExportFormat.Dxf || !OpenDxfAfterExport)
        {
            return string.Empty;
        }

        // A DXF export is a single drawing, so the first file that exists is the one to open.
        string? dxf = result.Files.FirstOrDefault(File.Exists);
        // This is reached when the result lists no file or none of them is still on disk.
        if (dxf is null)
        {
            return "The DXF could not be found to open it.";
        }

        // An empty answer means the drawing was opened.
        return launch(dxf) ? string.Empty : NoDxfApplication;
    }

    /// <summary>
    /// Runs the export on the thread pool and reports it in the dialog. Returns
    /// the result, or null when asked to stand down: the file exists and the
    /// confirmation declined, or the export was cancelled.
    /// </summary>
    public async Task<ExportResult?> ExportAsync(CancellationToken cancellationToken = default)
    {
        // Write the extension the chosen format produces, however the name was
        // typed, so a PDF never lands under a .png.
        string target = WithExtension(OutputPath!, Extension);
        // Writing the corrected name back shows the real target in the dialog and refreshes
        // CanExport.
        OutputPath = target;

        // Ask before replacing rather than overwriting in silence.
        bool overwrite = false;
        if (File.Exists(target))
        {
            // With no confirmation hook, an existing file counts as declined.
            if (ConfirmReplace is null || !ConfirmReplace(target))
            {
                Message = "The export was cancelled; the existing file was left alone.";
                Failed = false;
                return null;
            }

            // Overwrite is only true once the user has agreed to replace an existing file.
            overwrite = true;
        }

        ExportRequest request = new()
        {
            OutputPath = target,
            Format = SelectedFormat,
            DotsPerInch = SelectedResolution,
            Overwrite = overwrite,
            Metadata = metadata,
            Dxf = new DxfExportOptions
            {
                SurveyUnits = SelectedSurveyUnits,
                IncludeModelSpace = IncludeModelSpace,
                IncludePaperSpace = IncludePaperSpace,
                UseNominalTextHeight = UseNominalTextHeight
            }
        };

        // Busy is set only after both early returns, so a declined replacement never flips the
        // dialog into its running state. While busy, CanExport is false, which keeps a second
        // export from starting.
        IsIdle = false;
        Failed = false;
        Message = string.Empty;
        ProgressFraction = 0;
        ProgressStage = "Preparing";

        // The Progress is created here on the dialog's thread, so the reports raised from the
        // thread pool are posted back to that thread before they touch bound properties.
        Progress<ExportProgress> progress = new(p =>
        {
            ProgressStage = p.Stage;
            ProgressFraction = p.Fraction;
        });

        try
        {
            ExportResult result = await Task.Run(
                () => PlanExporter.Export(document, request, progress, cancellationToken),
                cancellationToken).ConfigureAwait(true);

            Failed = !result.Succeeded;
            Message = result.Describe();
            // A failed run drops the bar back to zero rather than leaving it partly full.
            ProgressFraction = result.Succeeded ? 1 : 0;
            ProgressStage = string.Empty;
            return result;
        }
        catch (OperationCanceledException)
        {
            Failed = false;
            Message = "The export was cancelled.";
            return null;
        }
        finally
        {
            // This always returns to idle, even when the export throws something other than
            // cancellation, which still propagates to the caller.
            IsIdle = true;
        }
    }

    /// <summary>The path with its extension made to match <paramref name="extension"/>.</summary>
    public static string WithExtension(string path, string extension)
    {
        // A blank path is returned unchanged. Otherwise the extension is replaced, for example
        // "site.png" with ".pdf" gives "site.pdf", and a name without one gains it.
        return string.IsNullOrWhiteSpace(path) ? path : Path.ChangeExtension(path, extension);
    }

    partial void OnSelectedFormatChanged(ExportFormat value)
    {
        // These properties are derived from SelectedFormat and raise no change notice of their
        // own.
        OnPropertyChanged(nameof(ShowsResolution));
        OnPropertyChanged(nameof(ShowsCadOptions));
        OnPropertyChanged(nameof(Extension));
        OnPropertyChanged(nameof(FileFilter));

        // A blank path is left blank, so choosing a format never invents a target and CanExport
        // stays false.
        if (!string.IsNullOrWhiteSpace(OutputPath))
        {
            OutputPath = WithExtension(OutputPath, Extension);
        }
    }

    partial void OnOpenDxfAfterExportChanged(bool value)
    {
        // Read back and rewrite rather than keeping our own copy of the whole file,
        // so the other preferences stored there are left as they are.
        if (settingsPath is { } path)
        {
            // The file is reloaded on every change, so each toggle costs a read and a write of the
            // whole settings file.
            (UserSettings.Load(path) with { OpenDxfAfterExport = value }).Save(path);
        }
    }

    partial void OnUseNominalTextHeightChanged(bool value)
    {
        // This works the same way as the other checkbox: it only saves once UseSettings has set a
        // path.
        if (settingsPath is { } path)
        {
            (UserSettings.Load(path) with { UseNominalDxfTextHeight = value }).Save(path);
        }
    }

    /// <summary>
    /// CanExport depends on OutputPath, and the binding only learns of that through this notice.
    /// </summary>
    partial void OnOutputPathChanged(string? value) => OnPropertyChanged(nameof(CanExport));

    partial void OnIsIdleChanged(bool value)
    {
        // Both values are derived from IsIdle.
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanExport));
    }
}
