using System.Text.Json;

using DalveDex.Layout.Templates;

namespace DalveDex.Export.Templates;

/// <summary>
/// File-system template library: each template is a small JSON file in one folder.
/// </summary>
public sealed class SheetTemplateLibrary
{
    private const string IndexFile = "library.json";
    private const string SourceSuffix = ".source.dxf";

    /// <param name="folder">Folder that holds the <c>.geotemplate</c> files.</param>
    public SheetTemplateLibrary(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
    }

    /// <summary>Folder that holds the templates.</summary>
    public string Folder { get; }

    /// <summary>All templates in the folder, by name. Unreadable files are skipped.</summary>
    /// <returns>The templates, alphabetical.</returns>
    public IReadOnlyList<SheetTemplate> List()
    {
        if (!Directory.Exists(Folder))
        {
            return Array.Empty<SheetTemplate>();
        }

        var found = new List<SheetTemplate>();
        foreach (var file in Directory.EnumerateFiles(Folder, "*.geotemplate"))
        {
            try
            {
                found.Add(SheetTemplate.FromJson(File.ReadAllText(file)));
            }
            catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
            {
                // A corrupt or unreadable file is skipped, not fatal.
            }
        }

        var sorted = new List<SheetTemplate>();
        // Sorting ignores case in the current culture, so "plan" and "Plan" sit together.
        sorted.AddRange(found.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase));
        return sorted.AsReadOnly();
    }

    /// <summary>Template by its id, or <c>null</c>.</summary>
    /// <param name="id">The template id.</param>
    public SheetTemplate? Find(string? id)
    {
        // Every lookup reads and parses the whole folder; a blank id returns null without touching
        // the disk.
        return string.IsNullOrWhiteSpace(id) ? null : List().FirstOrDefault(t => t.Id == id);
    }

    /// <summary>Saves a template.</summary>
    /// <param name="template">The template to save.</param>
    /// <returns>The file written.</returns>
    public string Save(SheetTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        Directory.CreateDirectory(Folder);
        string target = PathFor(template.Id);
        // Writing to a side file and then moving it over the target means a crash mid-write leaves
        // the previous .geotemplate intact; the ".saving" name does not match the "*.geotemplate"
        // filter, so List never reads a half-written file.
        string partial = target + ".saving";
        File.WriteAllText(partial, template.ToJson());
        File.Move(partial, target, overwrite: true);
        return target;
    }

    /// <summary>Imports a DXF as a template and saves it.</summary>
    /// <param name="dxf">The DXF file.</param>
    /// <param name="name">Name override; <c>null</c> uses the file name.</param>
    public TemplateImportResult ImportDxf(string dxf, string? name = null)
    {
        TemplateImportResult result = DxfTemplateImporter.Import(dxf, name);
        Directory.CreateDirectory(Folder);
        // The DXF is copied before the template is saved, so a template never lists while its
        // design file is still missing; a failed copy leaves no template behind.
        File.Copy(dxf, Path.Combine(Folder, result.Template.Id + SourceSuffix), overwrite: true);
        Save(result.Template);
        return result;
    }

    /// <summary>The design DXF a template came from, if it was imported.</summary>
    /// <param name="template">The template.</param>
    /// <returns>The DXF path, or <c>null</c>.</returns>
    public string? SourceOf(SheetTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        string path = Path.Combine(Folder, template.Id + SourceSuffix);
        return File.Exists(path) ? path : null;
    }

    /// <summary>A new template, its design copied too.</summary>
    /// <param name="template">The template to copy.</param>
    /// <param name="name">The copy's name.</param>
    /// <returns>The saved copy.</returns>
    public SheetTemplate Duplicate(SheetTemplate template, string name)
    {
        ArgumentNullException.ThrowIfNull(template);
        // The copy gets a fresh id, so it is written to its own files and never overwrites the
        // template it came from.
        SheetTemplate copy = template with { Id = Guid.NewGuid().ToString("N"), Name = name, Created = DateTime.UtcNow };
        string? source = SourceOf(template);
        if (source is not null)
        {
            // The design file is keyed by the new id; without this copy SourceOf would return null
            // for the duplicate.
            File.Copy(source, Path.Combine(Folder, copy.Id + SourceSuffix), overwrite: true);
        }

        Save(copy);
        return copy;
    }

    /// <summary>Renames a template.</summary>
    /// <param name="template">The template.</param>
    /// <param name="name">The new name.</param>
    public SheetTemplate Rename(SheetTemplate template, string name)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The name is trimmed but the id is kept, so Save overwrites the existing file in place.
        SheetTemplate renamed = template with { Name = name.Trim() };
        Save(renamed);
        return renamed;
    }

    /// <summary>Removes a template, its design and the default marker if it was it.</summary>
    /// <param name="template">The template to delete.</param>
    public void Delete(SheetTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // File.Delete does not throw for a missing file, so deleting a template that was never
        // saved or has no design is harmless.
        File.Delete(PathFor(template.Id));
        File.Delete(Path.Combine(Folder, template.Id + SourceSuffix));
        // Clearing the marker keeps DefaultId from naming a template that no longer has a file.
        if (DefaultId == template.Id)
        {
            DefaultId = null;
        }
    }

    /// <summary>Id of the default template, kept in the library's index.</summary>
    public string? DefaultId
    {
        get
        {
            try
            {
                string index = Path.Combine(Folder, IndexFile);
                // A missing, corrupt or unreadable index all read as "no default" rather than
                // failing the caller.
                return File.Exists(index) ? JsonSerializer.Deserialize<LibraryIndex>(File.ReadAllText(index))?.DefaultId : null;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        set
        {
            Directory.CreateDirectory(Folder);
            // Setting null writes an index whose DefaultId is null rather than removing the file.
            File.WriteAllText(Path.Combine(Folder, IndexFile), JsonSerializer.Serialize(new LibraryIndex(value)));
        }
    }

    /// <summary>Exports a template to a single file.</summary>
    /// <param name="template">The template.</param>
    /// <param name="path">Destination file.</param>
    public static void Export(SheetTemplate template, string path)
    {
        ArgumentNullException.ThrowIfNull(template);
        File.WriteAllText(path, template.ToJson());
    }

    /// <summary>Imports an exported template file under a new id, so it does not collide with existing ones.</summary>
    /// <param name="path">The file.</param>
    public SheetTemplate ImportTemplateFile(string path)
    {
        // Only the id is replaced; name and every other field keep the exported values, so two
        // templates may share a name.
        SheetTemplate imported = SheetTemplate.FromJson(File.ReadAllText(path)) with { Id = Guid.NewGuid().ToString("N") };
        Save(imported);
        return imported;
    }

    private string PathFor(string id)
    {
        return Path.Combine(Folder, id + ".geotemplate");
    }

    /// <summary>The library's own index: which template is the default.</summary>
    private sealed record LibraryIndex(string? DefaultId);
}
