using System.IO;
using System.Windows;
using DalveDex.CAD;
using DalveDex.Data.Project;
using DalveDex.Desktop.Reports;
using DalveDex.Desktop.ViewModels;

namespace DalveDex.Desktop.Views;

/// <summary>What the main window hands a multi-parcel tool: the parcels it holds now, where the
/// project lives, its CRS, and the composite session to start from and save back to.</summary>
public sealed class CompositeContext
{
    /// <summary>The open survey and every parcel in the project or the drawing, read when asked.</summary>
    public required Func<IReadOnlyList<ParcelChoice>> CanvasParcels { get; init; }

    /// <summary>The entities selected on the canvas, offered as road centrelines.</summary>
    public Func<IReadOnlyList<CadEntity>>? RoadCandidates { get; init; }

    /// <summary>The project's folder; null for a project never saved.</summary>
    public string? Folder { get; init; }

    public string ProjectName { get; init; } = string.Empty;

    public string ProjectCrs { get; init; } = string.Empty;

    /// <summary>The composite session saved with the project, if any.</summary>
    public CompositeSessionSettings? Session { get; init; }

    /// <summary>Writes the session back into the project.</summary>
    public Action<CompositeSessionSettings>? Save { get; init; }
}

/// <summary>The parcel imports the multi-parcel tools share: pasted text, a coordinate file, the
/// canvas or its CAD boundaries, or another project.</summary>
public static class CompositeImporters
{
    /// <summary>Runs one import; null when it was cancelled.</summary>
    public static IReadOnlyList<ImportedParcel>? Run(Window owner, ParcelImportKind kind, string? coordinateSystem, CompositeContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var crs = string.IsNullOrWhiteSpace(coordinateSystem) ? context.ProjectCrs : coordinateSystem;
        switch (kind)
        {
            case ParcelImportKind.Text:
            {
                var text = new CoordinateTextViewModel(crs);
                var window = new CoordinateTextWindow(text) { Owner = owner };
                if (window.ShowDialog() != true) return null;
                return [new ImportedParcel(window.SourceName, text.CoordinateSystem, text.Points)];
            }
            case ParcelImportKind.File:
            {
                var wizard = new ImportWizardViewModel();
                if (!string.IsNullOrWhiteSpace(crs)) wizard.CoordinateSystem = crs;
                if (new ImportWizardWindow(wizard) { Owner = owner }.ShowDialog() != true) return null;
                return [new ImportedParcel(Path.GetFileNameWithoutExtension(wizard.FilePath ?? "Imported coordinates"),
                    wizard.CoordinateSystem, wizard.Points)];
            }
            case ParcelImportKind.GeoProject:
            {
                var open = new Microsoft.Win32.OpenFileDialog { Filter = "BRIDADEX projects (*.geoproj)|*.geoproj", CheckFileExists = true };
                if (open.ShowDialog(owner) != true) return null;
                var project = ProjectStore.LoadReadOnly(open.FileName);
                var name = Path.GetFileNameWithoutExtension(open.FileName);
                return Pick(owner, name, ParcelChoices.Find(name, project.Metadata.CoordinateSystem, project.Points,
                    project.Metadata.PlanSettings ?? new PlanSettings(), project.Metadata, project.Drawing.Entities));
            }
            default:
                // The canvas offers the open survey, the project's parcels and the closed CAD
                // boundaries in the drawing, so Canvas and Cad read the same list.
                return Pick(owner, string.IsNullOrWhiteSpace(context.ProjectName) ? "the current project" : context.ProjectName,
                    context.CanvasParcels());
        }
    }

    private static IReadOnlyList<ImportedParcel>? Pick(Window owner, string source, IReadOnlyList<ParcelChoice> choices)
    {
        if (choices.Count == 0) throw new InvalidOperationException($"No parcel with at least three points was found in {source}.");
        var picker = new ParcelPickerWindow(source, choices, multiple: true) { Owner = owner };
        if (picker.ShowDialog() != true) return null;
        return [.. picker.Chosen.Select(choice => new ImportedParcel(choice.Name, choice.CoordinateSystem, choice.Points))];
    }
}
