using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalveDex.Data.ControlDatabase;
using DalveDex.Geometry;
using DalveDex.Survey.Control;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Loads and maintains the official read-only control database and the surveyor's own
/// control database as ONE seamless dataset, and owns the surveyor's accept/reject
/// decisions.
///
/// The official dataset is a specification artefact: opened read-only, never modified.
/// The surveyor's data lives in a separate user database; ids are offset upwards only for
/// display and hit-testing so the two id spaces cannot collide. A user record whose source
/// hash matches the official file's is a re-imported copy of it and is shown once, from the
/// official dataset.
/// </summary>
public sealed class ControlDatabaseService
{
    public const string OfficialRelativePath = @"Data\ControlDatabase\LagosControls.sqlite";

    /// <summary>
    /// Added to user ids only for display and hit-testing, so a user id can never equal an official
    /// id; Review subtracts it again before writing back to the user store.
    /// </summary>
    public const long UserIdOffset = 1_000_000_000L;

    public static string OfficialPath(string programFolder) =>
        Path.Combine(programFolder, OfficialRelativePath);

    public ControlDatabaseService(ControlDatabaseStore store)
        : this(store, official: null) { }

    public ControlDatabaseStore Store { get; }

    public IReadOnlyList<ControlRecord> Records { get; private set; } = System.Array.Empty<ControlRecord>();

    public ControlIndex Index { get; private set; } =
        new(System.Array.Empty<IndexedControl>(), cellMetres: 1000d);

    public ControlDatabaseInfo? Info { get; private set; }

    public ControlDatabaseInfo? OfficialInfo { get; private set; }

    public bool HasData => Info is not null || OfficialInfo is not null;

    /// <summary>True when the surveyor's database is a re-import of the official snapshot.</summary>
    public bool UserSuperseded { get; private set; }

    public ControlDatabaseService(ControlDatabaseStore store, ControlDatabaseStore? official)
    {
        Store = store ?? throw new System.ArgumentNullException(nameof(store));
        // Rejects a writable official store up front, so the service can never hold a handle that
        // could modify the official dataset.
        if (official is not null && !official.IsReadOnly)
            throw new System.ArgumentException(
                "The official dataset must be opened read-only.", nameof(official));
        // An official store whose file does not exist is dropped, leaving the view built from the
        // surveyor's data alone.
        Official = official is not null && official.Exists ? official : null;
        Reload();
    }

    public ControlDatabaseStore? Official { get; }

    public string Crs => OfficialInfo?.Crs ?? Info?.Crs ?? string.Empty;

    /// <summary>Resolves a displayed control by its seamless id.</summary>
    public ControlRecord? Find(long id) => byId.GetValueOrDefault(id);

    private Dictionary<long, ControlRecord> byId = new();

    /// <summary>
    /// The surveyor's accept/reject decision. Official records are read-only and no decision
    /// applies to them.
    /// </summary>
    public void Review(ControlRecord record, bool accept)
    {
        System.ArgumentNullException.ThrowIfNull(record);
        if (record.IsOfficial)
            throw new System.InvalidOperationException(
                "The official control dataset is read-only.");
        // The stored id is the displayed id minus the offset; the surveyor's store never sees the
        // offset ids.
        Store.Review(record.Id - UserIdOffset, accept);
        Reload();
    }

    public event System.EventHandler? Changed;

    /// <summary>Re-reads both datasets.</summary>
    public void Reload()
    {
        OfficialInfo = Official?.Info();
        Info = Store.Info();
        // An empty official hash never counts as a match, so a missing hash cannot hide the
        // surveyor's data.
        UserSuperseded = OfficialInfo is not null
            && Info is not null
            && OfficialInfo.SourceSha256.Length > 0
            && OfficialInfo.SourceSha256 == Info.SourceSha256;

        var merged = new List<ControlRecord>();
        if (OfficialInfo is not null)
            merged.AddRange(Official!.Controls().Select(r => r with { IsOfficial = true }));
        // When superseded, the user copy is skipped so each control appears once, from the
        // official dataset.
        if (Info is not null && !UserSuperseded)
            merged.AddRange(Store.Controls().Select(r => r with { Id = r.Id + UserIdOffset }));

        Records = merged;
        // ToDictionary throws on a duplicate id, which the offset prevents between the two
        // datasets.
        byId = Records.ToDictionary(r => r.Id);
        // Only valid records go into the spatial index; conflicting, suspicious or rejected ones
        // stay listed but are never suggested.
        Index = new ControlIndex(
            Records.Where(r => r.IsValid)
                .Select(r => new IndexedControl(r.Id, r.Name, r.Position, r.Class)),
            cellMetres: 1000d);
        // Raised after every reload, including the one in the constructor, before any handler can
        // be attached.
        Changed?.Invoke(this, System.EventArgs.Empty);
    }
}
