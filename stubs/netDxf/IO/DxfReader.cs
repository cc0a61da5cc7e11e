// Stand-in for netDxf (not served by the package registry): reads ASCII DXF into a DxfDocument —
// the header variables, the LAYER, LTYPE, STYLE and BLOCK_RECORD tables, blocks, the entities this
// library models (others are kept as read), layouts and image definitions. It reads any version;
// DxfDocument.Load decides which versions it accepts.
using System.Globalization;
using System.Text;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Objects;
using netDxf.Tables;
using netDxf.Units;

namespace netDxf.IO;

internal sealed class DxfReader
{
    /// <summary>TEXT alignments as DXF's horizontal (72) and vertical (73) justification codes.</summary>
    internal static readonly Dictionary<TextAlignment, (int Horizontal, int Vertical)> AlignmentCodes = new()
    {
        [TextAlignment.TopLeft] = (0, 3),
        [TextAlignment.TopCenter] = (1, 3),
        [TextAlignment.TopRight] = (2, 3),
        [TextAlignment.MiddleLeft] = (0, 2),
        [TextAlignment.MiddleCenter] = (1, 2),
        [TextAlignment.MiddleRight] = (2, 2),
        [TextAlignment.BottomLeft] = (0, 1),
        [TextAlignment.BottomCenter] = (1, 1),
        [TextAlignment.BottomRight] = (2, 1),
        [TextAlignment.BaselineLeft] = (0, 0),
        [TextAlignment.BaselineCenter] = (1, 0),
        [TextAlignment.BaselineRight] = (2, 0),
        [TextAlignment.Aligned] = (3, 0),
        [TextAlignment.Middle] = (4, 0),
        [TextAlignment.Fit] = (5, 0),
    };

    private static readonly HashSet<string> WrittenVariables = new(StringComparer.OrdinalIgnoreCase)
    {
        "$ACADVER", "$DWGCODEPAGE", "$HANDSEED", "$INSUNITS", "$LUNITS", "$LUPREC", "$AUNITS", "$AUPREC", "$ANGBASE", "$ANGDIR",
    };

    private readonly DxfDocument document = new(string.Empty);
    private readonly Dictionary<string, string> blockRecords = new(StringComparer.OrdinalIgnoreCase); // handle -> block name
    private readonly Dictionary<string, string> layoutOfBlock = new(StringComparer.OrdinalIgnoreCase); // block name -> layout
    private readonly Dictionary<string, ImageDefinition> imageDefinitions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Block> blocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads a DXF of any version.</summary>
    /// <exception cref="FormatException">The stream is not group-code/value text.</exception>
    public static DxfDocument Read(Stream stream)
    {
        var pairs = Tokenize(stream);
        var sections = new Dictionary<string, List<(int Code, string Value)>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < pairs.Count; i++)
        {
            if (pairs[i] is not (0, "SECTION") || i + 1 >= pairs.Count || pairs[i + 1].Code != 2)
                continue;
            var content = new List<(int, string)>();
            int j = i + 2;
            for (; j < pairs.Count && pairs[j] is not (0, "ENDSEC"); j++)
                content.Add(pairs[j]);
            sections[pairs[i + 1].Value.Trim()] = content;
            i = j;
        }

        var reader = new DxfReader();
        List<(int Code, string Value)> Section(string name) => sections.GetValueOrDefault(name) ?? [];
        reader.ReadHeader(Section("HEADER"));
        reader.ReadTables(Records(Section("TABLES")));
        reader.ReadObjects(Records(Section("OBJECTS")));
        reader.ReadBlocks(Records(Section("BLOCKS")));
        reader.ReadEntities(Records(Section("ENTITIES")));
        return reader.document;
    }

    /// <summary>
    /// Only the text form of DXF is read: each group-code line is paired with the value line after
    /// it. A binary DXF, which netDxf also reads, fails here with a FormatException at its first
    /// line. The whole file is decoded as strict UTF-8, or as Latin-1 if any byte sequence is not
    /// valid UTF-8.
    /// </summary>
    private static List<(int Code, string Value)> Tokenize(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] bytes = buffer.ToArray();
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            text = Encoding.Latin1.GetString(bytes);
        }

        string[] lines = text.Split('\n');
        var pairs = new List<(int, string)>(lines.Length / 2);
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                throw new FormatException(string.Create(CultureInfo.InvariantCulture, $"Line {i + 1} should hold a DXF group code."));
            pairs.Add((code, lines[i + 1].TrimEnd('\r')));
        }

        return pairs;
    }

    /// <summary>Splits a section into records, each starting at a group code 0.</summary>
    private static List<Record> Records(List<(int Code, string Value)> pairs)
    {
        var records = new List<Record>();
        foreach (var pair in pairs)
        {
            if (pair.Code == 0)
                records.Add(new Record(pair.Value.Trim(), []));
            else if (records.Count > 0)
                records[^1].Codes.Add(pair);
        }

        return records;
    }

    /// <summary>One record: its type and the codes after it.</summary>
    private sealed record Record(string Type, List<(int Code, string Value)> Codes)
    {
        public string? Text(int code) => Codes.FirstOrDefault(c => c.Code == code).Value;

        public string Text(int code, string fallback) => Text(code) ?? fallback;

        public double Number(int code, double fallback = 0)
            => Text(code) is { } value ? Parse(value) : fallback;

        public int Integer(int code, int fallback = 0)
            => Text(code) is { } value ? (int)Parse(value) : fallback;

        public Vector3 Point(int code)
            => new(Number(code), Number(code + 10), Number(code + 20));

        public bool Has(int code) => Codes.Any(c => c.Code == code);
    }

    private static double Parse(string value)
        => double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    private void ReadHeader(List<(int Code, string Value)> pairs)
    {
        var variables = document.DrawingVariables;
        for (int i = 0; i < pairs.Count; i++)
        {
            if (pairs[i].Code != 9 || i + 1 >= pairs.Count)
                continue;
            string name = pairs[i].Value.Trim();
            var (code, value) = pairs[i + 1];
            switch (name.ToUpperInvariant())
            {
                case "$ACADVER": variables.VersionCode = value.Trim(); break;
                case "$INSUNITS": variables.InsUnits = (DrawingUnits)(int)Parse(value); break;
                case "$LUNITS": variables.LUnits = (LinearUnitType)(int)Parse(value); break;
                case "$LUPREC": variables.LUprec = (short)Parse(value); break;
                case "$AUNITS": variables.AUnits = (AngleUnitType)(int)Parse(value); break;
                case "$AUPREC": variables.AUprec = (short)Parse(value); break;
                case "$ANGBASE": variables.AngBase = Parse(value); break;
                case "$ANGDIR": variables.AngDir = (short)Parse(value); break;
            }

            // A single-valued variable this reader does not use is kept and written back.
            bool single = i + 2 >= pairs.Count || pairs[i + 2].Code == 9;
            if (single && !WrittenVariables.Contains(name) && code != 9)
            {
                object kept = code switch
                {
                    (>= 10 and <= 59) or (>= 140 and <= 149) => Parse(value),
                    (>= 60 and <= 79) or (>= 170 and <= 179) or (>= 270 and <= 289) or (>= 370 and <= 389) => (short)Parse(value),
                    (>= 90 and <= 99) => (int)Parse(value),
                    _ => value,
                };
                variables.AddCustomVariable(new HeaderVariable(name, (short)code, kept));
            }
        }
    }

    private void ReadTables(List<Record> records)
    {
        foreach (var record in records)
        {
            string? name = record.Text(2);
            if (name is null)
                continue;
            switch (record.Type)
            {
                case "LAYER":
                    var layer = document.Layers.Add(new Layer(name));
                    layer.Color = Colour(record) is { IsByLayer: false } colour ? colour : new AciColor(7);
                    layer.Linetype = LinetypeNamed(record.Text(6, "Continuous"));
                    layer.Lineweight = (Lineweight)record.Integer(370, (int)Lineweight.Default);
                    break;
                case "LTYPE":
                    document.Linetypes.Add(new Linetype(name,
                        record.Codes.Where(c => c.Code == 49).Select(c => new LinetypeSimpleSegment(Parse(c.Value))),
                        record.Text(3, string.Empty)));
                    break;
                case "STYLE":
                    int flags = record.Codes.SkipWhile(c => c.Code != 1001).FirstOrDefault(c => c.Code == 1071).Value is { } f ? (int)Parse(f) : 0;
                    string family = record.Codes.SkipWhile(c => c.Code != 1001).FirstOrDefault(c => c.Code == 1000).Value
                        ?? Path.GetFileNameWithoutExtension(record.Text(3, string.Empty));
                    document.TextStyles.Add(new TextStyle(name, family,
                        ((flags & 0x2000000) != 0 ? FontStyle.Bold : FontStyle.Regular) | ((flags & 0x1000000) != 0 ? FontStyle.Italic : FontStyle.Regular)));
                    break;
                case "BLOCK_RECORD" when record.Text(5) is { } handle:
                    blockRecords[handle.Trim()] = name;
                    break;
            }
        }
    }

    private void ReadObjects(List<Record> records)
    {
        foreach (var record in records)
        {
            switch (record.Type)
            {
                case "LAYOUT":
                    // The layout's own codes follow its AcDbLayout subclass marker.
                    var own = new Record("LAYOUT", [.. record.Codes.SkipWhile(c => c is not (100, "AcDbLayout"))]);
                    string? name = own.Text(1);
                    if (name is null)
                        continue;
                    var layout = document.Layouts.Add(new Layout(name));
                    if (layout.IsPaperSpace)
                    {
                        layout.MinLimit = new Vector2(own.Number(10), own.Number(20));
                        layout.MaxLimit = new Vector2(own.Number(11, 420), own.Number(21, 297));
                    }

                    if (own.Text(330) is { } owner && blockRecords.TryGetValue(owner.Trim(), out var block))
                        layoutOfBlock[block] = layout.Name;
                    break;
                case "IMAGEDEF" when record.Text(5) is { } handle:
                    string file = record.Text(1, string.Empty);
                    double pixelWidth = record.Number(11, 1), pixelHeight = record.Number(21, 1);
                    imageDefinitions[handle.Trim()] = new ImageDefinition(Path.GetFileNameWithoutExtension(file), file,
                        record.Integer(10), pixelWidth > 0 ? 1 / pixelWidth : 0, record.Integer(20), pixelHeight > 0 ? 1 / pixelHeight : 0,
                        (ImageResolutionUnits)record.Integer(281));
                    break;
            }
        }
    }

    private void ReadBlocks(List<Record> records)
    {
        // Every block is named first, so an insert may refer to a block defined after it.
        var contents = new List<(Block Block, List<Record> Records)>();
        foreach (var record in records)
        {
            if (record.Type == "BLOCK")
            {
                var block = new Block(record.Text(2, string.Empty), record.Point(10), []);
                blocks[block.Name] = block;
                contents.Add((block, []));
            }
            else if (record.Type != "ENDBLK" && contents.Count > 0)
            {
                contents[^1].Records.Add(record);
            }
        }

        foreach (var (block, parts) in contents)
        {
            if (block.Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase))
            {
                ReadEntities(parts, Layout.ModelSpaceName);
            }
            else if (block.Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Count > 0)
                    ReadEntities(parts, PaperLayout(block.Name));
            }
            else
            {
                foreach (var (entity, _) in Entities(parts))
                    block.Entities.Add(entity);
            }
        }
    }

    private void ReadEntities(List<Record> records, string? layout = null)
    {
        foreach (var (entity, record) in Entities(records))
        {
            string owner = layout
                ?? (record.Text(410) is { } tab && document.Layouts.Contains(tab.Trim()) ? document.Layouts[tab.Trim()]!.Name
                : record.Integer(67) == 1 ? PaperLayout("*Paper_Space")
                : Layout.ModelSpaceName);
            document.Entities.Add(entity, owner);
        }
    }

    /// <summary>The sheet a paper-space block draws; one is made when the file names none.</summary>
    private string PaperLayout(string block)
    {
        if (layoutOfBlock.TryGetValue(block, out var layout))
            return layout;
        string name = block.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase)
            ? document.Layouts.FirstOrDefault(l => l.IsPaperSpace)?.Name ?? "Layout1"
            : block.TrimStart('*');
        layoutOfBlock[block] = document.Layouts.Add(new Layout(name)).Name;
        return layoutOfBlock[block];
    }

    /// <summary>The entities of a run of records, with an old-style POLYLINE taking its VERTEX records along.</summary>
    private IEnumerable<(EntityObject Entity, Record Record)> Entities(List<Record> records)
    {
        for (int i = 0; i < records.Count; i++)
        {
            var record = records[i];
            var followers = new List<Record>();
            if (record.Type is "POLYLINE" || (record.Type is "INSERT" && record.Integer(66) == 1))
            {
                while (i + 1 < records.Count && records[i + 1].Type is "VERTEX" or "ATTRIB")
                    followers.Add(records[++i]);
                if (i + 1 < records.Count && records[i + 1].Type == "SEQEND")
                    i++;
            }

            if (record.Type is "VERTEX" or "ATTRIB" or "SEQEND")
                continue;
            var entity = Entity(record, followers);
            entity.Layer = document.Layers[record.Text(8, "0").Trim()] ?? new Layer(record.Text(8, "0").Trim());
            if (Colour(record) is { } colour)
                entity.Color = colour;
            if (record.Text(6) is { } linetype)
                entity.Linetype = LinetypeNamed(linetype);
            if (record.Has(370))
                entity.Lineweight = (Lineweight)record.Integer(370);
            yield return (entity, record);
        }
    }

    private EntityObject Entity(Record r, List<Record> followers)
    {
        switch (r.Type)
        {
            case "LINE":
                return new Line(r.Point(10), r.Point(11));
            case "LWPOLYLINE":
                return LwPolyline(r);
            case "POLYLINE":
                return Polyline(r, followers);
            case "CIRCLE":
                return new Circle(r.Point(10), r.Number(40));
            case "ARC":
                return new Arc(r.Point(10), r.Number(40), r.Number(50), r.Number(51));
            case "ELLIPSE":
                var axis = r.Point(11);
                double major = 2 * Math.Sqrt((axis.X * axis.X) + (axis.Y * axis.Y));
                return new Ellipse(r.Point(10), major, major * r.Number(40, 1), Math.Atan2(axis.Y, axis.X) * 180.0 / Math.PI,
                    r.Number(41) * 180.0 / Math.PI, r.Number(42, 2 * Math.PI) * 180.0 / Math.PI);
            case "SOLID":
                var (a, b, c) = (r.Point(10), r.Point(11), r.Point(12));
                var d = r.Has(13) ? r.Point(13) : c;
                return new Solid(new Vector2(a.X, a.Y), new Vector2(b.X, b.Y), new Vector2(c.X, c.Y), new Vector2(d.X, d.Y));
            case "POINT":
                return new Point(r.Point(10));
            case "TEXT":
                var alignment = AlignmentCodes.FirstOrDefault(p => p.Value == (r.Integer(72), r.Integer(73))).Key;
                return new Text(r.Text(1, string.Empty), alignment != TextAlignment.BaselineLeft && r.Has(11) ? r.Point(11) : r.Point(10), r.Number(40))
                {
                    Rotation = r.Number(50),
                    Alignment = AlignmentCodes.Values.Contains((r.Integer(72), r.Integer(73))) ? alignment : TextAlignment.BaselineLeft,
                    Style = StyleNamed(r.Text(7, "Standard")),
                    WidthFactor = r.Number(41, 1),
                };
            case "MTEXT":
                var direction = r.Point(11);
                return new MText(string.Concat(r.Codes.Where(p => p.Code is 3 or 1).Select(p => p.Value)), r.Point(10), r.Number(40))
                {
                    Rotation = r.Has(11) ? Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI : r.Number(50),
                    RectangleWidth = r.Number(41),
                    AttachmentPoint = (short)r.Integer(71, 1),
                    Style = StyleNamed(r.Text(7, "Standard")),
                };
            // The ATTRIB records gathered after an insert are dropped here, while netDxf keeps
            // them as the insert's attributes.
            case "INSERT" when blocks.TryGetValue(r.Text(2, string.Empty), out var block):
                return new Insert(block, r.Point(10))
                {
                    Scale = new Vector3(r.Number(41, 1), r.Number(42, 1), r.Number(43, 1)),
                    Rotation = r.Number(50),
                };
            case "HATCH":
                return Hatch(r);
            case "VIEWPORT":
                return new Viewport(new Vector2(r.Number(10), r.Number(20)), r.Number(40), r.Number(41))
                {
                    ViewCenter = new Vector2(r.Number(12), r.Number(22)),
                    ViewHeight = r.Number(45),
                };
            case "IMAGE" when r.Text(340) is { } handle && imageDefinitions.TryGetValue(handle.Trim(), out var definition):
                var (u, v) = (r.Point(11), r.Point(12));
                double pixelsAcross = r.Number(13, definition.Width), pixelsDown = r.Number(23, definition.Height);
                return new Image(definition, r.Point(10),
                    Math.Sqrt((u.X * u.X) + (u.Y * u.Y)) * pixelsAcross, Math.Sqrt((v.X * v.X) + (v.Y * v.Y)) * pixelsDown);
            default:
                return new UnknownEntity(r.Type, r.Codes);
        }
    }

    private static Polyline2D LwPolyline(Record r)
    {
        var vertexes = new List<Polyline2DVertex>();
        double constant = r.Number(43);
        foreach (var (code, value) in r.Codes)
        {
            switch (code)
            {
                case 10:
                    vertexes.Add(new Polyline2DVertex(Parse(value), 0) { StartWidth = constant, EndWidth = constant });
                    break;
                case 20 when vertexes.Count > 0:
                    vertexes[^1].Position = vertexes[^1].Position with { Y = Parse(value) };
                    break;
                case 40 when vertexes.Count > 0:
                    vertexes[^1].StartWidth = Parse(value);
                    break;
                case 41 when vertexes.Count > 0:
                    vertexes[^1].EndWidth = Parse(value);
                    break;
                case 42 when vertexes.Count > 0:
                    vertexes[^1].Bulge = Parse(value);
                    break;
            }
        }

        return new Polyline2D(vertexes, (r.Integer(70) & 1) != 0) { Elevation = r.Number(38) };
    }

    private static EntityObject Polyline(Record r, List<Record> vertexRecords)
    {
        int flags = r.Integer(70);
        // Spline frame points (16) and polyface face records (128 without 64) are not outline vertices.
        var vertexes = vertexRecords.Where(v => v.Type == "VERTEX" && (v.Integer(70) & 16) == 0 && (v.Integer(70) & 192) != 128).ToList();
        // Polygon meshes (16) and polyface meshes (64) stay as unmodelled records here, while
        // netDxf reads them as mesh entities.
        if ((flags & (16 | 64)) != 0)
            return new UnknownEntity("POLYLINE", r.Codes);
        if ((flags & 8) != 0)
            return new Polyline3D(vertexes.Select(v => v.Point(10)), (flags & 1) != 0);
        return new Polyline2D(vertexes.Select(v => new Polyline2DVertex(v.Number(10), v.Number(20), v.Number(42))
        {
            StartWidth = v.Number(40, r.Number(40)),
            EndWidth = v.Number(41, r.Number(41)),
        }), (flags & 1) != 0) { IsHeavy = true, Elevation = r.Number(30) };
    }

    /// <summary>
    /// A hatch's loops: each runs from its 92 flags to its 97 source count. Polyline loops keep their
    /// vertices (bulge in Z); edge loops keep their line edges.
    /// </summary>
    private static Hatch Hatch(Record r)
    {
        var paths = new List<HatchBoundaryPath>();
        var codes = r.Codes;
        int start = codes.FindIndex(c => c.Code == 91);
        for (int i = start + 1; start >= 0 && i < codes.Count; i++)
        {
            if (codes[i].Code != 92)
            {
                if (codes[i].Code is 75 or 76 or 98)
                    break;
                continue;
            }

            int flags = (int)Parse(codes[i].Value);
            int end = codes.FindIndex(i + 1, c => c.Code == 97);
            var loop = codes.GetRange(i + 1, (end < 0 ? codes.Count : end) - i - 1);
            var edges = new List<HatchBoundaryPath.Edge>();
            if ((flags & 2) != 0)
            {
                var points = new List<Vector3>();
                foreach (var (code, value) in loop.SkipWhile(c => c.Code != 93).Skip(1))
                {
                    if (code == 10)
                        points.Add(new Vector3(Parse(value), 0, 0));
                    else if (code == 20 && points.Count > 0)
                        points[^1] = points[^1] with { Y = Parse(value) };
                    else if (code == 42 && points.Count > 0)
                        points[^1] = points[^1] with { Z = Parse(value) };
                }

                edges.Add(new HatchBoundaryPath.Polyline(points, loop.FirstOrDefault(c => c.Code == 73).Value is { } closed && Parse(closed) != 0));
            }
            else
            {
                for (int k = 0; k < loop.Count; k++)
                {
                    if (loop[k] is (72, var type) && Parse(type) == 1 && k + 4 < loop.Count)
                    {
                        var line = new Record("EDGE", loop.GetRange(k + 1, 4));
                        edges.Add(new HatchBoundaryPath.Line(new Vector2(line.Number(10), line.Number(20)), new Vector2(line.Number(11), line.Number(21))));
                    }
                }
            }

            paths.Add(new HatchBoundaryPath(edges));
            i = end < 0 ? codes.Count : end;
        }

        return new Hatch(new HatchPattern(r.Text(2, "SOLID").Trim()), paths, r.Integer(71) == 1);
    }

    private static AciColor? Colour(Record record)
    {
        if (record.Text(420) is { } rgb)
            return AciColor.FromTrueColor((int)Parse(rgb));
        if (record.Text(62) is { } index)
            return new AciColor((short)Math.Clamp(Math.Abs((int)Parse(index)), 0, 256));
        return null;
    }

    private Linetype LinetypeNamed(string name)
        => document.Linetypes[name.Trim()] ?? document.Linetypes.Add(new Linetype(name.Trim()));

    private TextStyle StyleNamed(string name)
        => document.TextStyles[name.Trim()] ?? document.TextStyles.Add(new TextStyle(name.Trim(), name.Trim(), FontStyle.Regular));
}
