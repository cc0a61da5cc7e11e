using System.Text.Json;
using System.Text.Json.Serialization;
using DalveDex.CAD;
using DalveDex.Core.Styling;
using DalveDex.Geometry;
using DalveDex.Survey;
using DalveDex.Survey.Control;
using Microsoft.Data.Sqlite;

namespace DalveDex.Data.Project;

/// <summary>
/// The .geoproj project file: a SQLite database that holds the whole <see cref="SurveyProject"/> —
/// metadata (with plan, control-survey and composite settings and the parcels), points, the
/// drawing's layers and entities, the view and the control network.
/// </summary>
public static class ProjectStore
{
    /// <summary>
    /// Appended to a project name by GetDefaultProjectFileName.
    /// </summary>
    private const string Extension = ".geoproj";
    /// <summary>
    /// Stored under the "format" key; Read refuses any file whose value differs.
    /// </summary>
    private const string Format = "DalveDex project";
    /// <summary>
    /// Stored under the "version" key; Read accepts a file saved at this version or lower and
    /// refuses a higher one.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Shared by every serialize and deserialize call here, so enums are written and read by name
    /// rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>Writes a new project file; an existing file at the path is not overwritten.</summary>
    public static void Create(SurveyProject project, string path)
    {
        // Throws before anything is written, so an existing file stays as it was.
        if (File.Exists(path))
        {
            throw new IOException($"A file already exists at '{path}'.");
        }

        Save(project, path);
    }

    /// <summary>
    /// Writes the project to a file beside the path and then moves it into place, so a failed
    /// save leaves the previous file whole.
    /// </summary>
    public static void Save(SurveyProject project, string path)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The document is built before any file is touched, so an entity kind that can't be saved
        // throws NotSupportedException with no temporary file on disk.
        ProjectDocument document = ToDocument(project);
        // A unique name beside the target, such as "Site.geoproj.saving-" plus 32 hex digits, so
        // two saves never share a temporary file and the move stays within one directory.
        string temporary = path + ".saving-" + Guid.NewGuid().ToString("N");
        try
        {
            // The connection is disposed at the end of this block, before the move, so the file is
            // no longer held open when it is renamed.
            using (var connection = Open(temporary, SqliteOpenMode.ReadWriteCreate))
            {
                Write(connection, document);
            }

            // Overwrites any earlier project at the path; up to this point the old file is
            // untouched.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists and this does nothing;
            // after a failure it removes the partly written file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Read-write access, although the read itself runs only SELECT queries.
    /// </summary>
    public static SurveyProject Load(string path) => Read(path, SqliteOpenMode.ReadWrite);

    /// <summary>Opens the file without any right to change it.</summary>
    public static SurveyProject LoadReadOnly(string path) => Read(path, SqliteOpenMode.ReadOnly);

    /// <summary>A file name for a project, from its name with the characters a file name can't hold removed.</summary>
    public static string GetDefaultProjectFileName(string? name, string fallback) =>
        GetDefaultExportFileName(name, Extension, fallback);

    /// <summary>A file name from a stem (a plan number, a project name), or the fallback when the stem is blank.</summary>
    public static string GetDefaultExportFileName(string? stem, string extension, string fallback)
    {
        // Each character this system forbids in file names becomes a dash, and so do backslash,
        // slash and colon on every system; the result then loses surrounding spaces and trailing
        // dots. For example "Lot 5/12: plan." gives "Lot 5-12- plan", and a null or all-space stem
        // gives the fallback.
        string clean = string.Concat((stem ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or '/' or ':' ? '-' : c)).Trim().TrimEnd('.');
        // The extension is appended to the fallback as well as to a cleaned stem.
        return (clean.Length == 0 ? fallback : clean) + extension;
    }

    /// <summary>
    /// Copies the project into plain records. The metadata becomes one JSON string, layers keep
    /// every style value, and each entity becomes a StoredEntity whose Type string selects its
    /// constructor again in FromDocument. Enum values travel in Mode as integers, and any other
    /// entity class throws NotSupportedException. The point and control lists are new lists, but
    /// their items are not copied here.
    /// </summary>
    internal static ProjectDocument ToDocument(SurveyProject project)
    {
        var layers = project.Drawing.Layers.Select(l => new StoredLayer(
            l.Name, l.IsVisible, l.IsLocked, l.IsSelectable, l.Opacity, l.LineStyle, l.LineWidth, l.Colour, l.TextSize)).ToList();
        var entities = project.Drawing.Entities.Select(e => e switch
        {
            CadPoint p => new StoredEntity("Point", p.LayerName, [p.Position], p.PointId),
            CadPolyline p => new StoredEntity("Polyline", p.LayerName, [.. p.Vertices]),
            CadPolygon p => new StoredEntity("Polygon", p.LayerName, [.. p.Vertices]),
            CadText t => new StoredEntity("Text", t.LayerName, [t.Anchor], t.Text, Mode: (int)t.Alignment, Rotation: t.RotationRadians),
            CadControlPoint c => new StoredEntity("ControlPoint", c.LayerName, [c.Position], c.ControlId, Style: c.SymbolStyle, Mode: (int)c.LabelMode),
            CadControlConnection c => new StoredEntity("ControlConnection", c.LayerName, [c.From, c.To], c.FromId, c.ToId, Flag: c.IsStationToStation),
            _ => throw new NotSupportedException($"A {e.TypeName} can't be saved in a project."),
        }).ToList();
        return new ProjectDocument(
            JsonSerializer.Serialize(project.Metadata, Json),
            project.View,
            [.. project.Points],
            layers,
            entities,
            [.. project.Control.Points],
            [.. project.Control.Links],
            [.. project.Control.Ties]);
    }

    /// <summary>
    /// Rebuilds in a fixed order: metadata and view, then points, layers, entities, control points,
    /// links and ties, each in the order the document lists them. Metadata that deserializes to
    /// null throws ProjectFormatException.
    /// </summary>
    internal static SurveyProject FromDocument(ProjectDocument document)
    {
        var project = new SurveyProject
        {
            Metadata = JsonSerializer.Deserialize<ProjectMetadata>(document.Metadata, Json)
                ?? throw new ProjectFormatException("The project has no metadata."),
            View = document.View,
        };
        project.Points.AddRange(document.Points);
        foreach (StoredLayer stored in document.Layers)
        {
            // A layer that the new project's drawing already holds is reused rather than added
            // again, and every stored setting is then copied onto it.
            if (!project.Drawing.HasLayer(stored.Name))
            {
                project.Drawing.AddLayer(new CadLayer(stored.Name));
            }

            CadLayer layer = project.Drawing.Layer(stored.Name);
            layer.IsVisible = stored.IsVisible;
            layer.IsLocked = stored.IsLocked;
            layer.IsSelectable = stored.IsSelectable;
            layer.Opacity = stored.Opacity;
            layer.LineStyle = stored.LineStyle;
            layer.LineWidth = stored.LineWidth;
            layer.Colour = stored.Colour;
            layer.TextSize = stored.TextSize;
        }

        project.Drawing.AddRange(document.Entities.Select(e => e.Type switch
        {
            "Point" => (CadEntity)new CadPoint(e.Layer, e.Points[0], e.Name),
            "Polyline" => new CadPolyline(e.Layer, e.Points),
            "Polygon" => new CadPolygon(e.Layer, e.Points),
            "Text" => new CadText(e.Layer, e.Points[0], e.Name ?? string.Empty, (LabelAlignment)e.Mode, e.Rotation),
            "ControlPoint" => new CadControlPoint(e.Layer, e.Points[0], e.Name!, e.Style ?? "Triangle", (ControlLabelMode)e.Mode),
            "ControlConnection" => new CadControlConnection(e.Layer, e.Points[0], e.Points[1], e.Name ?? string.Empty, e.Other ?? string.Empty, e.Flag),
            _ => throw new ProjectFormatException($"The project holds an unknown kind of drawing entity, '{e.Type}'."),
        }));
        // Control points are added before links and ties.
        foreach (ControlPoint point in document.Controls)
        {
            project.Control.Add(point);
        }

        foreach (ControlLink link in document.Links)
        {
            project.Control.AddLink(link);
        }

        foreach (ControlTie tie in document.Ties)
        {
            project.Control.AddTie(tie);
        }

        return project;
    }

    /// <summary>
    /// With pooling off, disposing the connection closes the file itself, which Save needs before
    /// it moves the temporary file. ReadWriteCreate makes a new file; ReadWrite and ReadOnly need
    /// the file to exist already.
    /// </summary>
    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The tables are created here, so this works only on an empty database. Every step runs in one
    /// transaction; if any step throws, the transaction is disposed without being committed.
    /// </summary>
    private static void Write(SqliteConnection connection, ProjectDocument document)
    {
        using SqliteTransaction transaction = connection.BeginTransaction();
        Execute(connection, """
            CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE points(ord INTEGER PRIMARY KEY, content TEXT NOT NULL);
            CREATE TABLE layers(ord INTEGER PRIMARY KEY, content TEXT NOT NULL);
            CREATE TABLE entities(ord INTEGER PRIMARY KEY, content TEXT NOT NULL);
            CREATE TABLE control(ord INTEGER PRIMARY KEY, kind TEXT NOT NULL, content TEXT NOT NULL);
            """);
        // meta holds four rows (format, version, metadata JSON and view JSON), and Read looks each
        // one up by key.
        Insert(connection, "INSERT INTO meta(key, value) VALUES ($a, $b)", "format", Format);
        // Invariant culture, so the number is written the same way on any locale.
        Insert(connection, "INSERT INTO meta(key, value) VALUES ($a, $b)", "version", Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Insert(connection, "INSERT INTO meta(key, value) VALUES ($a, $b)", "metadata", document.Metadata);
        // A null view is written as the JSON text null and reads back as null.
        Insert(connection, "INSERT INTO meta(key, value) VALUES ($a, $b)", "view", JsonSerializer.Serialize(document.View, Json));
        WriteRows(connection, "points", document.Points);
        WriteRows(connection, "layers", document.Layers);
        WriteRows(connection, "entities", document.Entities);
        // One counter runs through all three kinds, so ord is a single sequence across the table:
        // with two points and one link, the points get 0 and 1 and the link gets 2. Parse later
        // filters by kind and keeps each kind's order.
        int ord = 0;
        foreach (ControlPoint point in document.Controls)
        {
            Insert(connection, "INSERT INTO control(ord, kind, content) VALUES ($a, 'point', $b)", ord++, JsonSerializer.Serialize(point, Json));
        }

        foreach (ControlLink link in document.Links)
        {
            Insert(connection, "INSERT INTO control(ord, kind, content) VALUES ($a, 'link', $b)", ord++, JsonSerializer.Serialize(link, Json));
        }

        foreach (ControlTie tie in document.Ties)
        {
            Insert(connection, "INSERT INTO control(ord, kind, content) VALUES ($a, 'tie', $b)", ord++, JsonSerializer.Serialize(tie, Json));
        }

        transaction.Commit();
    }

    /// <summary>
    /// Each row is one JSON value whose ord is its index in the list; ReadRows sorts on it to
    /// restore the list order.
    /// </summary>
    private static void WriteRows<T>(SqliteConnection connection, string table, IEnumerable<T> rows)
    {
        int ord = 0;
        foreach (T row in rows)
        {
            // The table name goes into the SQL text because parameters can carry only values;
            // every caller passes a fixed table name.
            Insert(connection, $"INSERT INTO {table}(ord, content) VALUES ($a, $b)", ord++, JsonSerializer.Serialize(row, Json));
        }
    }

    private static SurveyProject Read(string path, SqliteOpenMode mode)
    {
        // A missing path is reported as FileNotFoundException rather than as a SQLite error.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The project file was not found.", path);
        }

        try
        {
            using SqliteConnection connection = Open(path, mode);
            Dictionary<string, string> meta = Query(connection, "SELECT key, value FROM meta")
                .ToDictionary(r => r.GetString(0), r => r.GetString(1));
            // A database with no meta table fails the query with a SQLite error instead, which the
            // filter below handles.
            if (!meta.TryGetValue("format", out string? format) || format != Format)
            {
                throw new ProjectFormatException("The file is not a project.");
            }

            // A missing or unreadable version also takes this branch and gets the same message.
            if (!int.TryParse(meta.GetValueOrDefault("version"), out int version) || version > Version)
            {
                throw new ProjectFormatException("The project was saved by a newer version of the program.");
            }

            // Control rows are read once and split by kind when the document is built.
            List<(string Kind, string Content)> control = Query(connection, "SELECT kind, content FROM control ORDER BY ord")
                .Select(r => (r.GetString(0), r.GetString(1))).ToList();
            // meta["metadata"] and meta["view"] throw KeyNotFoundException when absent, and the
            // filter below turns that into a ProjectFormatException.
            return FromDocument(new ProjectDocument(
                meta["metadata"],
                JsonSerializer.Deserialize<ViewState?>(meta["view"], Json),
                ReadRows<SurveyPoint>(connection, "points"),
                ReadRows<StoredLayer>(connection, "layers"),
                ReadRows<StoredEntity>(connection, "entities"),
                Parse<ControlPoint>(control, "point"),
                Parse<ControlLink>(control, "link"),
                Parse<ControlTie>(control, "tie")));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or ArgumentException
            or SqliteException { SqliteErrorCode: 1 or 11 or 26 })
        {
            // SQLite error 26 is a file that is not a database, 11 a damaged one; 1 is a database without the project's tables.
            throw new ProjectFormatException("The file is not a project, or the project is damaged: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Keeps the rows' order within the chosen kind.
    /// </summary>
    private static List<T> Parse<T>(IEnumerable<(string Kind, string Content)> rows, string kind) =>
        rows.Where(r => r.Kind == kind).Select(r => JsonSerializer.Deserialize<T>(r.Content, Json)!).ToList();

    private static List<T> ReadRows<T>(SqliteConnection connection, string table) =>
        Query(connection, $"SELECT content FROM {table} ORDER BY ord").Select(r => JsonSerializer.Deserialize<T>(r.GetString(0), Json)!).ToList();

    /// <summary>
    /// Yields the same reader for every row and advances it between yields, so a caller must take a
    /// row's values before asking for the next, as the Select and ToDictionary calls here do. The
    /// command and reader are disposed when enumeration ends.
    /// </summary>
    private static IEnumerable<SqliteDataReader> Query(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return reader;
        }
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Values travel as the parameters $a and $b, so JSON text is never spliced into the SQL.
    /// </summary>
    private static void Insert(SqliteConnection connection, string sql, object a, object b)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$a", a);
        command.Parameters.AddWithValue("$b", b);
        command.ExecuteNonQuery();
    }
}

/// <summary>A project's content as it is written to and read from the file.</summary>
internal sealed record ProjectDocument(
    string Metadata,
    ViewState? View,
    IReadOnlyList<SurveyPoint> Points,
    IReadOnlyList<StoredLayer> Layers,
    IReadOnlyList<StoredEntity> Entities,
    IReadOnlyList<ControlPoint> Controls,
    IReadOnlyList<ControlLink> Links,
    IReadOnlyList<ControlTie> Ties);

/// <summary>
/// The layer settings as saved, one record per layer in drawing order.
/// </summary>
internal sealed record StoredLayer(
    string Name, bool IsVisible, bool IsLocked, bool IsSelectable, double Opacity,
    LineStyle LineStyle, double LineWidth, RgbaColor Colour, double TextSize);

/// <summary>A drawing entity: its kind, layer, points, and the few values of its own it carries.</summary>
internal sealed record StoredEntity(
    string Type, string Layer, IReadOnlyList<Coordinate> Points,
    string? Name = null, string? Other = null, string? Style = null, int Mode = 0, double Rotation = 0, bool Flag = false);
