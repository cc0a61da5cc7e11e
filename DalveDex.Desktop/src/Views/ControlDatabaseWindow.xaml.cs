/*
 * Hosts a window over a control-coordinate database kept by a service that holds a user-imported
 * store and, optionally, an official dataset. The two import buttons each confirm a CRS and then
 * share one Import routine. It reads the file on a worker thread, shows the extracted result for
 * approval, replaces the store and reloads the service. Review and validation go through the view
 * model, while chosen records are passed to a host to show on the map or add to a project or
 * survey. Most buttons write their outcome into the report box, which serves as the window's
 * status area.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using DalveDex.Desktop.ViewModels;
using DalveDex.Data.ControlDatabase;
using DalveDex.Licensing;
using DalveDex.Export.ControlDatabase;
using DalveDex.Survey.Control;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Text;

namespace DalveDex.Desktop.Views;

/// <summary>The project's official control database: import, review, and use of verified control coordinates.</summary>
public partial class ControlDatabaseWindow : Window
{
    /// <summary>
    /// Set as the DataContext, it supplies the nearest group, the selected row, review actions,
    /// validation messages and the rejected-label list.
    /// </summary>
    private readonly ControlDatabaseViewModel viewModel;
    /// <summary>
    /// Gives access to the imported store (Store, Info) and the optional official dataset
    /// (Official, OfficialInfo); Reload is called after each change to the store.
    /// </summary>
    private readonly ControlDatabaseService service;
    /// <summary>
    /// Receives chosen records to show on the map or to add to the project's control or the control
    /// survey.
    /// </summary>
    private readonly IControlDatabaseHost host;

    /// <summary>Opens the window. <paramref name="projectCrs"/> is the project's CRS, offered as the default when no database records a projected CRS.</summary>
    public ControlDatabaseWindow(ControlDatabaseViewModel viewModel, ControlDatabaseService service, IControlDatabaseHost host,
        string? projectCrs)
    {
        // The license is checked first, before any part of the window is created.
        LicenseGate.Demand(LicensedFeature.ControlDatabase);
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        WindowPlacement.Attach(this);
        this.viewModel = viewModel;
        this.service = service;
        this.host = host;
        // Bindings in the XAML resolve against the view model from here on.
        DataContext = viewModel;

        // Only projected systems from the registry are offered, listed by name.
        var crs = DalveDex.CRS.CrsRegistry.Default.Systems.Where(s => s.Kind == DalveDex.CRS.CrsKind.Projected).Select(s => s.Name).ToList();
        CrsBox.ItemsSource = crs;
        // Default CRS order: the imported store's CRS, then the official dataset's, then the
        // project CRS if the registry knows it and it is projected, else a fixed name. For
        // example, a geographic project CRS with no database present falls through to the fixed
        // name.
        CrsBox.Text = service.Info?.Crs ?? service.OfficialInfo?.Crs ?? (DalveDex.CRS.CrsRegistry.Default.Find(projectCrs) is { Kind: DalveDex.CRS.CrsKind.Projected } pc ? pc.Name : "Minna / UTM zone 31N");
        // Shows the combined official and imported reports when the window opens.
        ReportBox.Text = Reports();
    }

    private async void OnImportDxfClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Import control DXF", Filter = "DXF drawing (*.dxf)|*.dxf" };
        // Cancelling the file dialog or declining the CRS prompt ends here with nothing changed.
        if (dialog.ShowDialog(this) != true || !ConfirmCrs())
        {
            return;
        }

        // The box values are read here on the UI thread, because the lambda below runs on a worker
        // thread inside Import, where WPF controls cannot be read.
        string path = dialog.FileName, crs = CrsBox.Text.Trim(), name = NameBox.Text.Trim();
        await Import(path, crs, name, () =>
        {
            var (source, result) = DxfControlExtractor.Import(path);
            // This note is appended to the final store report only after the database is rebuilt.
            string note = $"DXF {source.Version}; header units: {source.Units}; {source.Points.Count:N0} points and {source.Labels.Count:N0} texts read. The DXF states no coordinate system; controls were recorded as {crs} as you confirmed.";
            return (result, note);
        }).ConfigureAwait(true);
    }

    private async void OnImportCsvClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import control CSV (Name, Easting, Northing, Elevation)",
            Filter = "CSV (*.csv;*.txt)|*.csv;*.txt",
        };
        if (dialog.ShowDialog(this) != true || !ConfirmCrs())
        {
            return;
        }

        string path = dialog.FileName, crs = CrsBox.Text.Trim(), name = NameBox.Text.Trim();
        await Import(path, crs, name, () =>
        {
            // Lines that cannot be read are returned through the out list rather than stopping the
            // import.
            var (points, labels) = ControlDatabaseImport.FromCsv(File.ReadLines(path), out var rejected);
            // At most the first 50 rejected lines are listed; with none the note is empty, and
            // Import then adds nothing after the store report.
            string report = rejected.Count == 0 ? string.Empty : "Lines not read:" + System.Environment.NewLine + string.Join(System.Environment.NewLine, rejected.Take(50));
            return (ControlDatabaseImport.Build(points, labels), report);
        }).ConfigureAwait(true);
    }

    private async Task Import(string path, string crs, string name, System.Func<(ControlDatabaseImportResult Result, string Note)> read)
    {
        // An existing import must be confirmed before it is replaced; declining returns before the
        // window is disabled, so nothing needs restoring.
        if (service.Info is { } existing
            && MessageBox.Show(this, $"Replace \"{existing.Name}\" (version {existing.Version}, {existing.PointCount:N0} controls) with a new import? Projects keep the controls they already use.",
                "Rebuild control database", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // The whole window is disabled while reading and storing, so no second import or other
        // action can start; the finally block restores it.
        Cursor = System.Windows.Input.Cursors.Wait;
        IsEnabled = false;
        ReportBox.Text = "Reading " + Path.GetFileName(path) + "…";
        try
        {
            // Resuming on the UI thread is required, since everything after this touches controls
            // and shows message boxes.
            var (result, note) = await Task.Run(read).ConfigureAwait(true);
            // An empty name box gives the default name, the same one passed to Replace below.
            string title = (name.Length > 0 ? name : "Control Database") + " Imported";
            // The user sees the extraction report and must approve it; until then the store is
            // untouched.
            if (MessageBox.Show(this, result.Report(title, Path.GetFileName(path), crs) + System.Environment.NewLine + System.Environment.NewLine
                                      + "Build the database from these controls? Controls held back stay in the database for your review but are never suggested.",
                    "Control database import", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                ReportBox.Text = "Import cancelled; the database was not changed.";
                return;
            }

            // The replacement runs off the UI thread, and the service is reloaded afterwards so
            // its records and info come from the new store.
            await Task.Run(() => service.Store.Replace(result, name.Length > 0 ? name : "Control Database", path, crs)).ConfigureAwait(true);
            service.Reload();
            ReportBox.Text = service.Store.Report() + (note.Length > 0 ? System.Environment.NewLine + System.Environment.NewLine + note : string.Empty);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only these four exception types are caught and reported; any other type is not
            // handled here.
            ReportBox.Text = "The import failed: " + ex.Message;
            MessageBox.Show(this, ex.Message, "Control database import", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // This also runs after the cancel return above, so the window is always re-enabled.
            IsEnabled = true;
            Cursor = null;
        }
    }

    /// <summary>
    /// Returns false with a prompt when the box is empty, true with no prompt for a name the
    /// registry finds, and otherwise whatever the user chooses.
    /// </summary>
    private bool ConfirmCrs()
    {
        string crs = CrsBox.Text.Trim();
        if (crs.Length == 0)
        {
            MessageBox.Show(this, "Choose the coordinate system the controls are drawn in.", "Control database", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The warning is shown only when Find returns null, because of the short-circuit.
        return DalveDex.CRS.CrsRegistry.Default.Find(crs) != null
               || MessageBox.Show(this, "\"" + crs + "\" is not a coordinate system GEO3NEX knows. Controls recorded in it can be compared only with projects in the same system. Continue?",
                   "Control database", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    /// <summary>Explains the check that found no controls, in the report area where the user can see it.</summary>
    internal void ShowGuidance(string? why)
    {
        // A null or blank reason leaves the report box as it was.
        if (!string.IsNullOrWhiteSpace(why))
        {
            ReportBox.Text = why + " Review the recommended group on the right, change it if you prefer, then press Use these 3 and open Control Mapping.";
        }
    }

    private void OnUseNearestClicked(object sender, RoutedEventArgs e)
    {
        var chosen = viewModel.Nearest.Select(n => n.Record).ToList();
        // An empty nearest group shows the view model's search note when it has one.
        if (chosen.Count == 0)
        {
            MessageBox.Show(this, viewModel.SearchNote.Length > 0 ? viewModel.SearchNote : "There are no controls of this type to use.", "Control selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // All chosen records must share one Family; two of one family and one of another give a
        // distinct count of 2 and are refused.
        if (chosen.Select(r => r.Family).Distinct().Count() != 1)
        {
            MessageBox.Show(this, "The controls are not all of one type; they cannot be used together.", "Control selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        host.UseNearest(chosen);
        // chosen[0] exists because an empty list returned earlier.
        ReportBox.Text = $"Control Mapping opened with {string.Join(", ", chosen.Select(r => r.Name))} ({chosen[0].Family}).";
    }

    private void OnShowNearestClicked(object sender, RoutedEventArgs e)
    {
        // The nearest group is copied into a new list, and is passed on even when empty.
        host.ShowOnMap(new List<ControlRecord>(viewModel.Nearest.Select(n => n.Record)));
    }

    private void OnAddSelectedClicked(object sender, RoutedEventArgs e) => UseSelected(survey: true);
    private void OnUseSelectedClicked(object sender, RoutedEventArgs e) => UseSelected(survey: false);

    /// <summary>
    /// survey true adds the record to the control survey; false adds it to the project's control.
    /// </summary>
    private void UseSelected(bool survey)
    {
        // With no selected row, nothing happens and no message is shown.
        if (viewModel.SelectedRow?.Record is not { } record)
        {
            return;
        }

        // Records held back for review are refused; a ControlRow is built only to read its Status
        // text.
        if (!record.IsValid)
        {
            MessageBox.Show(this, record.Name + " is held back for review (" + new ControlRow(record).Status + "). Accept its coordinate first.", "Control database", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        host.UseControls([record], survey);
        ReportBox.Text = survey ? record.Name + " added to the control survey." : record.Name + " added to the project's control.";
    }

    private void OnLocateClicked(object sender, RoutedEventArgs e)
    {
        if (viewModel.SelectedRow?.Record is { } record)
        {
            host.ShowOnMap([record]);
        }
    }

    private void OnAcceptClicked(object sender, RoutedEventArgs e) => viewModel.Review(accept: true);
    private void OnRejectClicked(object sender, RoutedEventArgs e) => viewModel.Review(accept: false);
    /// <summary>
    /// Refresh reloads the service but leaves the report box unchanged.
    /// </summary>
    private void OnRefreshClicked(object sender, RoutedEventArgs e) => service.Reload();

    private void OnValidateClicked(object sender, RoutedEventArgs e)
    {
        ReportBox.Text = string.Join(System.Environment.NewLine, viewModel.Validate());
    }

    private void OnDuplicateReviewClicked(object sender, RoutedEventArgs e)
    {
        // Groups are searched for across every record the service holds, official and imported
        // alike.
        var groups = ControlDuplicateReview.Find(service.Records);
        if (groups.Count == 0)
        {
            ReportBox.Text = "No repeated identifiers or exact coordinate matches were found within a recorded CRS.";
            return;
        }

        var report = new StringBuilder();
        // The count uses the current culture, but the lines below use the invariant culture with
        // G17, so each coordinate shows its full value and exact matches can be compared digit for
        // digit.
        report.AppendLine(System.Globalization.CultureInfo.CurrentCulture, $"{groups.Count:N0} groups to review. Compare the identifiers, coordinates and source records before deciding whether they represent the same control.");
        foreach (var group in groups)
        {
            report.AppendLine().AppendLine(group.Reason + " · " + group.Crs);
            foreach (var record in group.Records)
            {
                string source = record.IsOfficial ? "Official" : "Imported";
                report.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
                    $"  {record.Name} · {record.Family} · E {record.Easting:G17}, N {record.Northing:G17}, Z {record.Elevation:G17} · {source} · {record.SourceFile} {record.SourceLayer} · copies {record.Copies} {record.Issue}");
            }
        }

        ReportBox.Text = report.ToString();
    }

    private void OnReportClicked(object sender, RoutedEventArgs e) => ReportBox.Text = Reports();

    /// <summary>
    /// Reports that come out empty, such as a missing official dataset, are dropped, so no stray
    /// blank lines appear.
    /// </summary>
    private string Reports() => string.Join(System.Environment.NewLine + System.Environment.NewLine,
        new[] { service.Official?.Report() ?? string.Empty, service.Store.Report() }.Where(s => s.Length > 0));

    private void OnRejectedClicked(object sender, RoutedEventArgs e)
    {
        var rejected = viewModel.Rejected();
        // Each rejected label is listed on its own line after the count.
        ReportBox.Text = rejected.Count == 0 ? "Nothing was left out."
            : $"{rejected.Count:N0} labels were read but not made controls:" + System.Environment.NewLine + string.Join(System.Environment.NewLine, rejected);
    }

    private void OnExportClicked(object sender, RoutedEventArgs e)
    {
        // Export prefers the imported store when one exists, otherwise the official dataset; with
        // neither, the button does nothing.
        var source = service.Info is not null ? service.Store : service.Official;
        if (source is null)
        {
            return;
        }

        var dialog = new SaveFileDialog { Title = "Export control database", Filter = "CSV (*.csv)|*.csv", FileName = "control-database.csv" };
        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                source.ExportCsv(dialog.FileName);
                ReportBox.Text = "Exported to " + dialog.FileName + ".";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught; the failure appears both in the report
                // box and in a message box.
                ReportBox.Text = "The export failed: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Export control database", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void OnRemoveClicked(object sender, RoutedEventArgs e)
    {
        // Remove acts only on the imported store; with no import there is nothing to remove.
        if (service.Info is not { } info)
        {
            return;
        }

        if (MessageBox.Show(this, $"Remove your imported control data \"{info.Name}\" from this computer? The official Lagos dataset installed with GEO3NEX is not affected. The source file ({info.SourceFile}) is not touched, and projects keep the controls they already use. You can import it again at any time.",
                "Remove control database", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            // The service is reloaded after deletion so it stops returning the removed records.
            service.Store.Delete();
            service.Reload();
            ReportBox.Text = "The control database was removed.";
        }
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();
}
