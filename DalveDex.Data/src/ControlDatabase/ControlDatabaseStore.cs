/*
 * Keeps an imported set of control points in a SQLite file with three tables: controls, rejected
 * labels, and a key/value meta table. Replace rebuilds all three in one transaction from an import
 * result and records the version, source hash, point count and report text in meta. Readers go
 * through Info, which requires a "name" meta entry, so Controls and Rejected return empty lists
 * until an import has been recorded. Review changes the validity of rows and recomputes
 * point_count. Each operation opens its own unpooled connection, and Replace, Review and Delete
 * call RefuseWrite first, so a read-only store throws before touching the file.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DalveDex.Geometry;
using DalveDex.Survey.Control;
using Microsoft.Data.Sqlite;

namespace DalveDex.Data.ControlDatabase;

/// <summary>
/// The imported control database (document section 4.2.9): a SQLite file
/// holding the accepted control points in their native CRS plus, for review,
/// the rejects and the import report. A project <i>copies</i> the source
/// coordinates it uses, so opening a project never opens the database.
/// </summary>
public sealed class ControlDatabaseStore
{
    /// <summary>File name of the user-reviewed database inside BRIDADEX data.</summary>
    public const string FileName = "ControlDatabase.sqlite";

    /// <summary>Binds a store to a file; the file need not exist yet.</summary>
    public ControlDatabaseStore(string path, bool readOnly = false)
    {
        // Only the path text is checked here; nothing is opened or created until a method calls
        // Open.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
        IsReadOnly = readOnly;
    }

    /// <summary>Whether writes are refused (the bundled official database).</summary>
    public bool IsReadOnly { get; }

    /// <summary>The database file.</summary>
    public string Path { get; }

    /// <summary>Whether a database has been imported yet.</summary>
    public bool Exists => File.Exists(Path);

    /// <summary>Replaces the database with a fresh import, incrementing its version.</summary>
    public ControlDatabaseInfo Replace(ControlDatabaseImportResult result, string name, string sourceFile, string crs)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(crs);
        RefuseWrite();

        // The version counts up from the previous import's meta entry; with no database Info
        // returns null, so the first import gets version 1.
        var version = (Info()?.Version ?? 0) + 1;
        // A missing source file gives an empty hash instead of an error, and only the bare file
        // name is kept, not its directory.
        var hash = File.Exists(sourceFile) ? Hash(sourceFile) : string.Empty;
        var sourceName = System.IO.Path.GetFileName(sourceFile);
        // One timestamp is shared by every inserted row and the meta entry, so all rows of an
        // import carry the same imported_at text.
        var importedAt = DateTime.UtcNow;

        // GetFullPath ensures a directory part exists even for a bare file name; ReadWriteCreate
        // mode creates the file but not missing folders.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(this.Path))!);
        using var connection = Open();
        // If any later step throws, the transaction is disposed without Commit and the previous
        // tables and rows stay as they were.
        using var transaction = connection.BeginTransaction();

        // Tables are dropped and recreated rather than emptied, so a file with an older column
        // layout ends up with the current one.
        Execute(connection, transaction, """
            DROP TABLE IF EXISTS controls; DROP TABLE IF EXISTS rejected; DROP TABLE IF EXISTS meta;
            """);
        // id is an INTEGER PRIMARY KEY, so SQLite assigns it on insert; it is the id Review takes
        // and Controls orders by, and the index on normalized serves Review's same-name lookup.
        Execute(connection, transaction, """
            CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE controls (
                id INTEGER PRIMARY KEY, name TEXT NOT NULL, normalized TEXT NOT NULL,
                easting REAL NOT NULL, northing REAL NOT NULL, elevation REAL,
                ord TEXT NOT NULL, family TEXT NOT NULL, crs TEXT NOT NULL,
                source_file TEXT NOT NULL, source_layer TEXT NOT NULL, source_entity TEXT NOT NULL,
                imported_at TEXT NOT NULL, issue TEXT NOT NULL, is_valid INTEGER NOT NULL, copies INTEGER NOT NULL);
            CREATE INDEX controls_family ON controls(family);
            CREATE INDEX controls_name ON controls(normalized);
            CREATE TABLE rejected (kind TEXT NOT NULL, text TEXT NOT NULL, easting REAL, northing REAL, layer TEXT NOT NULL, reason TEXT NOT NULL);
            """);

        // One command is reused for every control; parameters are cleared each pass because
        // AddWithValue would otherwise keep appending names.
        using (var insert = Command(connection, transaction, """
            INSERT INTO controls (name, normalized, easting, northing, elevation, ord, family, crs, source_file, source_layer, source_entity, imported_at, issue, is_valid, copies)
            VALUES ($n, $nn, $e, $no, $z, $o, $f, $crs, $sf, $sl, $se, $at, $i, $v, $cp)
            """))
        {
            foreach (var control in result.Controls)
            {
                insert.Parameters.Clear();
                insert.Parameters.AddWithValue("$n", control.Name);
                insert.Parameters.AddWithValue("$nn", control.Class.NormalizedName);
                insert.Parameters.AddWithValue("$e", control.Position.Easting);
                insert.Parameters.AddWithValue("$no", control.Position.Northing);
                // A position without elevation is stored as SQL NULL, which Controls maps back to
                // a null Elevation.
                insert.Parameters.AddWithValue("$z", control.Position.HasElevation ? control.Position.Elevation!.Value : DBNull.Value);
                // The order is stored as its enum member name and read back with Enum.Parse, so
                // the text must stay a valid ControlOrder name.
                insert.Parameters.AddWithValue("$o", control.Class.Order.ToString());
                insert.Parameters.AddWithValue("$f", control.Class.Family);
                insert.Parameters.AddWithValue("$crs", crs);
                insert.Parameters.AddWithValue("$sf", sourceName);
                insert.Parameters.AddWithValue("$sl", control.SourceLayer);
                insert.Parameters.AddWithValue("$se", control.SourceEntityType);
                // The round-trip "O" format keeps the UTC kind, which DateTime.Parse with
                // RoundtripKind restores when reading.
                insert.Parameters.AddWithValue("$at", importedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                // ControlIssue.None is stored as an empty string, the same value Review writes
                // when a control is accepted.
                insert.Parameters.AddWithValue("$i", control.Issue == ControlIssue.None ? string.Empty : control.Issue.ToString());
                insert.Parameters.AddWithValue("$v", control.IsValid ? 1 : 0);
                insert.Parameters.AddWithValue("$cp", control.Copies);
                insert.ExecuteNonQuery();
            }
        }

        using (var reject = Command(connection, transaction, "INSERT INTO rejected (kind, text, easting, northing, layer, reason) VALUES ($k, $t, $e, $n, $l, $r)"))
        {
            // Unclassified and unmatched labels share one table and are told apart only by the
            // kind column.
            foreach (var (kind, label) in result.Unclassified.Select(u => ("Unclassified", u)).Concat(result.Unmatched.Select(u => ("Unmatched", u))))
            {
                reject.Parameters.Clear();
                reject.Parameters.AddWithValue("$k", kind);
                reject.Parameters.AddWithValue("$t", label.Text);
                reject.Parameters.AddWithValue("$e", label.Position.Easting);
                reject.Parameters.AddWithValue("$n", label.Position.Northing);
                reject.Parameters.AddWithValue("$l", label.Layer);
                reject.Parameters.AddWithValue("$r", label.Reason);
                reject.ExecuteNonQuery();
            }
        }

        // point_count counts the valid results, not every control written; Review later recomputes
        // it from is_valid.
        var info = new ControlDatabaseInfo(name, sourceName, hash, version, importedAt, result.Valid.Count(), crs);
        // All meta values are stored as invariant-culture text; Info parses them back with the
        // same culture, so version 3 is stored as "3".
        foreach (var (key, value) in new (string Key, string Value)[]
        {
            ("name", info.Name), ("source_file", info.SourceFile), ("source_sha256", info.SourceSha256),
            ("version", info.Version.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("imported_at", info.ImportedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            ("point_count", info.PointCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("crs", info.Crs), ("report", result.Report(name, sourceName, crs)),
        })
        {
            // Each pair gets its own command, disposed at the end of its iteration.
            using var meta = Command(connection, transaction, "INSERT INTO meta (key, value) VALUES ($k, $v)");
            meta.Parameters.AddWithValue("$k", key);
            meta.Parameters.AddWithValue("$v", value);
            meta.ExecuteNonQuery();
        }

        // Nothing from this import is visible to other connections until this commit.
        transaction.Commit();
        return info;
    }

    /// <summary>This database, or null when none is imported.</summary>
    public ControlDatabaseInfo? Info()
    {
        // The existence check comes first because Open in ReadWriteCreate mode would otherwise
        // create an empty file just to read it.
        if (!Exists) return null;
        var values = Meta();
        // A file without a name entry, including one with no meta table at all, counts as having
        // no database.
        if (!values.TryGetValue("name", out var name)) return null;
        // Missing entries fall back to version 1, 2000-01-01 and point count 0; malformed numbers
        // or dates make the Parse calls throw.
        return new ControlDatabaseInfo(
            name, values.GetValueOrDefault("source_file", string.Empty), values.GetValueOrDefault("source_sha256", string.Empty),
            int.Parse(values.GetValueOrDefault("version", "1"), System.Globalization.CultureInfo.InvariantCulture),
            DateTime.Parse(values.GetValueOrDefault("imported_at", "2000-01-01"), System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            int.Parse(values.GetValueOrDefault("point_count", "0"), System.Globalization.CultureInfo.InvariantCulture),
            values.GetValueOrDefault("crs", string.Empty))
        {
            // Replace writes neither official nor dataset_version, so a database it produced reads
            // as IsOfficial false and DatasetVersion 0; unlike version, a malformed
            // dataset_version also gives 0 instead of throwing.
            IsOfficial = values.GetValueOrDefault("official") == "true",
            DatasetVersion = int.TryParse(values.GetValueOrDefault("dataset_version", "0"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var dv) ? dv : 0,
        };
    }

    /// <summary>The saved import report text, empty when none exists.</summary>
    public string Report()
    {
        // Same existence check as Info, so asking for the report never creates a file.
        if (!Exists) return string.Empty;
        return Meta().GetValueOrDefault("report", string.Empty);
    }

    /// <summary>Every accepted control point (classified, not necessarily valid).</summary>
    public IReadOnlyList<ControlRecord> Controls()
    {
        // Going through Info means the controls table is queried only when meta records an import.
        if (Info() is null) return Array.Empty<ControlRecord>();
        using var connection = Open();
        // The reader ordinals below follow this column list; adding or moving a column means
        // renumbering them.
        using var command = Command(connection, null, "SELECT id, name, normalized, easting, northing, elevation, ord, family, crs, source_file, source_layer, source_entity, imported_at, issue, is_valid, copies FROM controls ORDER BY id");
        using var reader = command.ExecuteReader();
        var results = new List<ControlRecord>();
        while (reader.Read())
        {
            results.Add(new ControlRecord
            {
                Id = reader.GetInt64(0), Name = reader.GetString(1), NormalizedName = reader.GetString(2),
                Easting = reader.GetDouble(3), Northing = reader.GetDouble(4),
                Elevation = reader.IsDBNull(5) ? null : reader.GetDouble(5),
                Order = Enum.Parse<ControlOrder>(reader.GetString(6)), Family = reader.GetString(7), Crs = reader.GetString(8),
                SourceFile = reader.GetString(9), SourceLayer = reader.GetString(10), SourceEntityType = reader.GetString(11),
                ImportedAt = DateTime.Parse(reader.GetString(12), System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Issue = reader.GetString(13), IsValid = reader.GetInt64(14) != 0, Copies = (int)reader.GetInt64(15),
            });
        }
        return results;
    }

    /// <summary>The rejected labels saved with the database, as (kind, label).</summary>
    public IReadOnlyList<(string Kind, RejectedLabel Label)> Rejected()
    {
        // Same guard as Controls: no recorded import gives an empty list without opening the file.
        if (Info() is null) return Array.Empty<(string, RejectedLabel)>();
        using var connection = Open();
        using var command = Command(connection, null, "SELECT kind, text, easting, northing, layer, reason FROM rejected");
        using var reader = command.ExecuteReader();
        var results = new List<(string, RejectedLabel)>();
        while (reader.Read())
            results.Add((reader.GetString(0), new RejectedLabel(reader.GetString(1), new Coordinate(reader.GetDouble(2), reader.GetDouble(3)), reader.GetString(4), reader.GetString(5))));
        return results;
    }

    /// <summary>Overrides a control's validity for the review screens.</summary>
    public void Review(long id, bool accept)
    {
        // Both updates and the count refresh share one transaction, so a failure leaves validity
        // and point_count unchanged together.
        RefuseWrite();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        if (accept)
        {
            // Accepting any duplicate rejects the other copies of the name.
            using var reject = Command(connection, transaction, "UPDATE controls SET is_valid = 0, issue = 'Rejected' WHERE normalized = (SELECT normalized FROM controls WHERE id = $id) AND id <> $id");
            // The subquery looks up the target's normalized name; rows 4 and 9 both "BM12",
            // accepting 9 marks 4 invalid and 'Rejected'. An unknown id makes the subquery NULL,
            // which matches no rows.
            reject.Parameters.AddWithValue("$id", id);
            reject.ExecuteNonQuery();
        }
        // Rejecting touches only the given row; other copies of the same name keep their state.
        using var update = Command(connection, transaction, accept ? "UPDATE controls SET is_valid = 1, issue = '' WHERE id = $id" : "UPDATE controls SET is_valid = 0, issue = 'Rejected' WHERE id = $id");
        update.Parameters.AddWithValue("$id", id);
        update.ExecuteNonQuery();

        // The count is written into a TEXT column, so SQLite stores it as text and Meta can still
        // read it with GetString.
        using var count = Command(connection, transaction, "UPDATE meta SET value = (SELECT COUNT(*) FROM controls WHERE is_valid = 1) WHERE key = 'point_count'");
        count.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>Deletes the database file.</summary>
    public void Delete()
    {
        RefuseWrite();
        // Releases any pooled SQLite connections in the process so none keeps the file open during
        // the delete.
        SqliteConnection.ClearAllPools();
        // Deleting when no file exists does nothing.
        if (Exists) File.Delete(Path);
    }

    /// <summary>Writes the controls to a CSV file.</summary>
    public void ExportCsv(string path)
    {
        // Only reads the database, so it runs on a read-only store too; an existing file at path
        // is overwritten.
        using var writer = new StreamWriter(path);
        writer.WriteLine("Name,Easting,Northing,Elevation,Order,Family,CRS,Valid,Issue,SourceFile,SourceLayer");
        // With no import, Controls is empty and only the header line is written.
        foreach (var control in Controls())
            writer.WriteLine(string.Join(',', Csv(control.Name), control.Easting.ToString("F3", CultureInfo.InvariantCulture), control.Northing.ToString("F3", CultureInfo.InvariantCulture),
                control.Elevation?.ToString("F3", CultureInfo.InvariantCulture) ?? string.Empty, control.Order, control.Family, Csv(control.Crs),
                control.IsValid ? "yes" : "no", control.Issue, Csv(control.SourceFile), Csv(control.SourceLayer)));
    }

    /// <summary>
    /// A value with a comma or quote is wrapped in quotes and its quotes doubled: a"b,c becomes
    /// "a""b,c".
    /// </summary>
    private static string Csv(string s) => s.Contains(',', StringComparison.Ordinal) || s.Contains('"', StringComparison.Ordinal) ? "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : s;

    private Dictionary<string, string> Meta()
    {
        using var connection = Open();
        // The file may exist without a meta table, for example one just created empty by Open, so
        // the table is looked up in sqlite_master first.
        using var exists = Command(connection, null, "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'meta'");
        if (Convert.ToInt64(exists.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0) return new Dictionary<string, string>();
        using var command = Command(connection, null, "SELECT key, value FROM meta");
        using var reader = command.ExecuteReader();
        var results = new Dictionary<string, string>();
        while (reader.Read()) results[reader.GetString(0)] = reader.GetString(1);
        return results;
    }

    private void RefuseWrite()
    {
        // Thrown before any connection is opened, so a refused write leaves the file untouched.
        if (IsReadOnly) throw new InvalidOperationException("The official control dataset is read-only; it is replaced only by a newer BRIDADEX release.");
    }

    private SqliteConnection Open()
    {
        // With pooling off, disposing a connection really closes the file, which Delete relies on
        // when removing it.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            // Read-only files cannot create or migrate their journal at open.
            Pooling = false,
            Mode = IsReadOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
        };
        // In ReadOnly mode opening fails if the file does not exist; callers check Exists or Info
        // first.
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// transaction is null for plain reads; when the connection has an open transaction,
    /// Microsoft.Data.Sqlite requires each command to carry it.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    /// <summary>
    /// Microsoft.Data.Sqlite runs every semicolon-separated statement in the text, which Replace
    /// uses for its multi-statement DROP and CREATE scripts.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = Command(connection, transaction, sql);
        command.ExecuteNonQuery();
    }

    private static string Hash(string file)
    {
        // FileShare.ReadWrite lets the hash be computed while another process still has the source
        // open; the result is 64 uppercase hex characters.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
