// Stand-in for netDxf (not served by the package registry): writes a DxfDocument as ASCII DXF in the
// AutoCAD 2000+ layout (HEADER, TABLES, BLOCKS, ENTITIES, OBJECTS), with handles, so other DXF
// readers can open it. Model space and the first sheet go in ENTITIES; further sheets in their
// *Paper_SpaceN blocks.
using System.Globalization;
using System.Text;
using netDxf.Entities;
using netDxf.Objects;
using netDxf.Tables;

namespace netDxf.IO;

internal sealed class DxfWriter
{
    private readonly DxfDocument document;
    private readonly StringBuilder body = new();
    private readonly bool unicode;
    private int nextHandle = 0x10;

    private DxfWriter(DxfDocument document)
    {
        this.document = document;
        // From AutoCAD 2007 on DXF is UTF-8; before it, text beyond ASCII is written as \U+XXXX.
        unicode = string.CompareOrdinal(document.DrawingVariables.VersionCode, "AC1021") >= 0;
    }

    /// <summary>
    /// Only ASCII DXF is produced, and no version is refused. netDxf can also write binary DXF, and
    /// when saving it throws DxfVersionNotSupportedException for versions before AutoCAD 2000.
    /// </summary>
    public static void Write(DxfDocument document, Stream stream)
    {
        var writer = new DxfWriter(document);
        writer.WriteBody();
        var header = new DxfWriter(document) { nextHandle = writer.nextHandle };
        header.WriteHeader();
        using var output = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        output.Write(header.body);
        output.Write(writer.body);
    }

    private string NewHandle() => (nextHandle++).ToString("X", CultureInfo.InvariantCulture);

    private void Code(int code, string value)
    {
        body.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n");
        body.Append(value).Append("\r\n");
    }

    private void S(int code, string value) => Code(code, unicode ? value : Escape(value));

    private void D(int code, double value)
    {
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        if (double.IsFinite(value) && !text.Contains('.') && !text.Contains('E'))
            text += ".0";
        Code(code, text);
    }

    private void I(int code, int value)
    {
        string text = value.ToString(CultureInfo.InvariantCulture);
        // 16-bit integers are right-aligned in six columns.
        bool shortCode = code is (>= 60 and <= 79) or (>= 170 and <= 179) or (>= 270 and <= 289) or (>= 370 and <= 389);
        Code(code, shortCode ? text.PadLeft(6) : text);
    }

    private void P(int code, double x, double y, double z)
    {
        D(code, x);
        D(code + 10, y);
        D(code + 20, z);
    }

    private void P(int code, Vector3 v) => P(code, v.X, v.Y, v.Z);

    private void P(int code, Vector2 v) => P(code, v.X, v.Y, 0);

    private static string Escape(string value)
    {
        if (value.All(c => c < 0x80))
            return value;
        var escaped = new StringBuilder(value.Length + 16);
        foreach (char c in value)
        {
            if (c < 0x80)
                escaped.Append(c);
            else
                escaped.Append("\\U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
        }

        return escaped.ToString();
    }

    private void WriteHeader()
    {
        var variables = document.DrawingVariables;
        foreach (string comment in document.Comments)
            S(999, comment);
        Code(0, "SECTION");
        Code(2, "HEADER");
        Code(9, "$ACADVER");
        Code(1, variables.VersionCode);
        Code(9, "$DWGCODEPAGE");
        Code(3, "ANSI_1252");
        Code(9, "$HANDSEED");
        Code(5, NewHandle());
        Code(9, "$INSUNITS");
        I(70, (int)variables.InsUnits);
        Code(9, "$LUNITS");
        I(70, (int)variables.LUnits);
        Code(9, "$LUPREC");
        I(70, variables.LUprec);
        Code(9, "$AUNITS");
        I(70, (int)variables.AUnits);
        Code(9, "$AUPREC");
        I(70, variables.AUprec);
        Code(9, "$ANGBASE");
        D(50, variables.AngBase);
        Code(9, "$ANGDIR");
        I(70, variables.AngDir);
        foreach (var custom in variables.Custom.Values)
        {
            Code(9, custom.Name);
            switch (custom.Value)
            {
                case double or float or decimal:
                    D(custom.GroupCode, Convert.ToDouble(custom.Value, CultureInfo.InvariantCulture));
                    break;
                case short or int or long or byte or bool:
                    I(custom.GroupCode, Convert.ToInt32(custom.Value, CultureInfo.InvariantCulture));
                    break;
                default:
                    S(custom.GroupCode, Convert.ToString(custom.Value, CultureInfo.InvariantCulture) ?? string.Empty);
                    break;
            }
        }

        Code(0, "ENDSEC");
    }

    /// <summary>A block record: its name, handle, the layout it draws (if any) and what it holds.</summary>
    private sealed record Record(string Name, string Handle, Layout? Layout, Vector3 BasePoint, IReadOnlyList<EntityObject> Entities)
    {
        public string LayoutHandle { get; set; } = "0";
        public bool Paper => Layout is { IsPaperSpace: true };
    }

    private void WriteBody()
    {
        var paper = document.Layouts.Where(l => l.IsPaperSpace).ToList();
        if (paper.Count == 0)
            paper.Add(new Layout("Layout1")); // every DXF of this layout has at least one sheet
        var model = document.Layouts[Layout.ModelSpaceName]!;

        var records = new List<Record> { new("*Model_Space", NewHandle(), model, default, [.. document.Entities.InLayout(model.Name)]) };
        for (int i = 0; i < paper.Count; i++)
        {
            string name = i == 0 ? "*Paper_Space" : string.Create(CultureInfo.InvariantCulture, $"*Paper_Space{i - 1}");
            records.Add(new Record(name, NewHandle(), paper[i], default, [.. document.Entities.InLayout(paper[i].Name)]));
        }

        foreach (var block in document.Blocks.Values)
            records.Add(new Record(block.Name, NewHandle(), null, block.BasePoint, block.Entities));
        foreach (var record in records.Where(r => r.Layout is not null))
            record.LayoutHandle = NewHandle();

        var images = records.SelectMany(r => r.Entities).OfType<Image>().Select(i => i.Definition).Distinct()
            .ToDictionary(d => d, _ => NewHandle());

        WriteTables(records);

        Code(0, "SECTION");
        Code(2, "BLOCKS");
        foreach (var record in records)
        {
            string begin = NewHandle();
            Code(0, "BLOCK");
            Code(5, begin);
            Code(330, record.Handle);
            Code(100, "AcDbEntity");
            if (record.Paper)
                I(67, 1);
            Code(8, "0");
            Code(100, "AcDbBlockBegin");
            S(2, record.Name);
            I(70, 0);
            P(10, record.BasePoint);
            S(3, record.Name);
            Code(1, string.Empty);
            // Model space and the first sheet are written in ENTITIES, the rest in their blocks.
            if (record.Layout is null || (record.Paper && record.Name != "*Paper_Space"))
            {
                foreach (var entity in record.Entities)
                    WriteEntity(entity, record, images);
            }

            Code(0, "ENDBLK");
            Code(5, NewHandle());
            Code(330, record.Handle);
            Code(100, "AcDbEntity");
            if (record.Paper)
                I(67, 1);
            Code(8, "0");
            Code(100, "AcDbBlockEnd");
        }

        Code(0, "ENDSEC");

        Code(0, "SECTION");
        Code(2, "ENTITIES");
        foreach (var record in records.Where(r => r.Name is "*Model_Space" or "*Paper_Space"))
        {
            foreach (var entity in record.Entities)
                WriteEntity(entity, record, images);
        }

        Code(0, "ENDSEC");

        WriteObjects(records, images);
        Code(0, "EOF");
    }

    private string Table(string name, int count)
    {
        string handle = NewHandle();
        Code(0, "TABLE");
        Code(2, name);
        Code(5, handle);
        Code(330, "0");
        Code(100, "AcDbSymbolTable");
        I(70, count);
        return handle;
    }

    private void Entry(string type, string table, string subclass, string name)
    {
        Code(0, type);
        Code(5, NewHandle());
        Code(330, table);
        Code(100, "AcDbSymbolTableRecord");
        Code(100, subclass);
        S(2, name);
        // Every table entry gets flags 0 here, so layer states such as frozen or locked are never
        // written. netDxf writes those layer states in this code.
        I(70, 0);
    }

    private void EndTable() => Code(0, "ENDTAB");

    private void WriteTables(List<Record> records)
    {
        Code(0, "SECTION");
        Code(2, "TABLES");
        // The VPORT table is written with no entries. netDxf always writes the document's *Active
        // viewport in it.
        Table("VPORT", 0);
        EndTable();

        var linetypes = document.Linetypes.ToList();
        string table = Table("LTYPE", linetypes.Count);
        foreach (var linetype in linetypes)
        {
            Entry("LTYPE", table, "AcDbLinetypeTableRecord", linetype.Name);
            S(3, linetype.Description);
            I(72, 65);
            I(73, linetype.Segments.Count);
            D(40, linetype.Segments.Sum(s => Math.Abs(s.Length)));
            foreach (var segment in linetype.Segments)
            {
                D(49, segment.Length);
                I(74, 0);
            }
        }

        EndTable();

        var layers = document.Layers.ToList();
        table = Table("LAYER", layers.Count);
        foreach (var layer in layers)
        {
            Entry("LAYER", table, "AcDbLayerTableRecord", layer.Name);
            Colour(layer.Color.IsByLayer || layer.Color.IsByBlock ? new AciColor(7) : layer.Color);
            S(6, layer.Linetype.Name);
            I(370, (int)layer.Lineweight);
        }

        EndTable();

        var styles = document.TextStyles.ToList();
        table = Table("STYLE", styles.Count);
        foreach (var style in styles)
        {
            Entry("STYLE", table, "AcDbTextStyleTableRecord", style.Name);
            // Height, width factor and oblique angle are fixed at 0, 1 and 0 here, and the
            // last-used height is fixed at 2.5. netDxf writes the text style's own values for
            // these.
            D(40, 0);
            D(41, 1);
            D(50, 0);
            I(71, 0);
            D(42, 2.5);
            S(3, style.FontFamilyName);
            Code(4, string.Empty);
            // The TrueType family and its bold/italic flags travel as the style's ACAD extended data.
            Code(1001, "ACAD");
            S(1000, style.FontFamilyName);
            I(1071, (style.FontStyle.HasFlag(FontStyle.Bold) ? 0x2000000 : 0) | (style.FontStyle.HasFlag(FontStyle.Italic) ? 0x1000000 : 0));
        }

        EndTable();

        Table("VIEW", 0);
        EndTable();
        Table("UCS", 0);
        EndTable();
        table = Table("APPID", 1);
        Entry("APPID", table, "AcDbRegAppTableRecord", "ACAD");
        EndTable();
        // The DIMSTYLE table is written with no entries. netDxf writes the document's dimension
        // styles, which always include Standard.
        Table("DIMSTYLE", 0);
        EndTable();

        table = Table("BLOCK_RECORD", records.Count);
        foreach (var record in records)
        {
            Code(0, "BLOCK_RECORD");
            Code(5, record.Handle);
            Code(330, table);
            Code(100, "AcDbSymbolTableRecord");
            Code(100, "AcDbBlockTableRecord");
            S(2, record.Name);
            Code(340, record.LayoutHandle);
        }

        EndTable();
        Code(0, "ENDSEC");
    }

    private void WriteObjects(List<Record> records, Dictionary<ImageDefinition, string> images)
    {
        string root = NewHandle(), layoutDictionary = NewHandle(), imageDictionary = NewHandle();
        Code(0, "SECTION");
        Code(2, "OBJECTS");
        Code(0, "DICTIONARY");
        Code(5, root);
        Code(330, "0");
        Code(100, "AcDbDictionary");
        I(281, 1);
        Code(3, "ACAD_LAYOUT");
        Code(350, layoutDictionary);
        if (images.Count > 0)
        {
            Code(3, "ACAD_IMAGE_DICT");
            Code(350, imageDictionary);
        }

        Code(0, "DICTIONARY");
        Code(5, layoutDictionary);
        Code(330, root);
        Code(100, "AcDbDictionary");
        I(281, 1);
        foreach (var record in records.Where(r => r.Layout is not null))
        {
            S(3, record.Layout!.Name);
            Code(350, record.LayoutHandle);
        }

        if (images.Count > 0)
        {
            Code(0, "DICTIONARY");
            Code(5, imageDictionary);
            Code(330, root);
            Code(100, "AcDbDictionary");
            I(281, 1);
            foreach (var (definition, handle) in images)
            {
                S(3, definition.Name);
                Code(350, handle);
            }
        }

        int tab = 0;
        foreach (var record in records.Where(r => r.Layout is not null))
        {
            var layout = record.Layout!;
            Code(0, "LAYOUT");
            Code(5, record.LayoutHandle);
            Code(330, layoutDictionary);
            Code(100, "AcDbPlotSettings");
            Code(1, string.Empty);
            S(4, string.Empty);
            D(44, layout.MaxLimit.X - layout.MinLimit.X);
            D(45, layout.MaxLimit.Y - layout.MinLimit.Y);
            D(142, 1);
            D(143, 1);
            I(70, 0);
            I(72, 1); // plot units: millimetres
            Code(100, "AcDbLayout");
            S(1, layout.Name);
            I(70, 1);
            I(71, tab++);
            D(10, layout.MinLimit.X);
            D(20, layout.MinLimit.Y);
            D(11, layout.MaxLimit.X);
            D(21, layout.MaxLimit.Y);
            P(12, 0, 0, 0);
            P(14, layout.MinLimit.X, layout.MinLimit.Y, 0);
            P(15, layout.MaxLimit.X, layout.MaxLimit.Y, 0);
            D(146, 0);
            P(13, 0, 0, 0);
            P(16, 1, 0, 0);
            P(17, 0, 1, 0);
            I(76, 0);
            Code(330, record.Handle);
        }

        foreach (var (definition, handle) in images)
        {
            Code(0, "IMAGEDEF");
            Code(5, handle);
            Code(330, imageDictionary);
            Code(100, "AcDbRasterImageDef");
            I(90, 0);
            S(1, definition.File);
            D(10, definition.Width);
            D(20, definition.Height);
            D(11, definition.HorizontalResolution > 0 ? 1 / definition.HorizontalResolution : 1);
            D(21, definition.VerticalResolution > 0 ? 1 / definition.VerticalResolution : 1);
            I(280, 1);
            I(281, (int)definition.ResolutionUnits);
        }

        Code(0, "ENDSEC");
    }

    private void Colour(AciColor colour)
    {
        I(62, colour.Index);
        if (colour.UseTrueColor)
            I(420, AciColor.ToTrueColor(colour));
    }

    private string Common(EntityObject entity, Record record)
    {
        string handle = NewHandle();
        Code(0, entity.CodeName);
        Code(5, handle);
        Code(330, record.Handle);
        Code(100, "AcDbEntity");
        if (record.Paper)
            I(67, 1);
        if (record.Layout is not null)
            S(410, record.Layout.Name);
        S(8, entity.Layer.Name);
        if (!entity.Linetype.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
            S(6, entity.Linetype.Name);
        if (!entity.Color.IsByLayer)
            Colour(entity.Color);
        if (entity.Lineweight != Lineweight.ByLayer)
            I(370, (int)entity.Lineweight);
        return handle;
    }

    private void WriteEntity(EntityObject entity, Record record, Dictionary<ImageDefinition, string> images)
    {
        if (entity is UnknownEntity unknown)
        {
            WriteUnknown(unknown, record);
            return;
        }

        string handle = Common(entity, record);
        // Only the entity types in the cases below get their own group codes. Any other type gets
        // just the common codes from Common, whereas netDxf writes the full data for every entity
        // type it models.
        switch (entity)
        {
            case Line line:
                Code(100, "AcDbLine");
                P(10, line.StartPoint);
                P(11, line.EndPoint);
                break;
            case Polyline2D polyline:
                WritePolyline(polyline);
                break;
            case Polyline3D polyline:
                Code(100, "AcDb3dPolyline");
                I(66, 1);
                P(10, 0, 0, 0);
                I(70, 8 | (polyline.IsClosed ? 1 : 0));
                foreach (var vertex in polyline.Vertexes)
                {
                    Code(0, "VERTEX");
                    Code(5, NewHandle());
                    Code(330, handle);
                    Code(100, "AcDbEntity");
                    S(8, entity.Layer.Name);
                    Code(100, "AcDbVertex");
                    Code(100, "AcDb3dPolylineVertex");
                    P(10, vertex);
                    I(70, 32);
                }

                Code(0, "SEQEND");
                Code(5, NewHandle());
                Code(330, handle);
                Code(100, "AcDbEntity");
                S(8, entity.Layer.Name);
                break;
            case Circle circle:
                Code(100, "AcDbCircle");
                P(10, circle.Center);
                D(40, circle.Radius);
                break;
            case Arc arc:
                Code(100, "AcDbCircle");
                P(10, arc.Center);
                D(40, arc.Radius);
                Code(100, "AcDbArc");
                D(50, arc.StartAngle);
                D(51, arc.EndAngle);
                break;
            case Ellipse ellipse:
                double rotation = ellipse.Rotation * Math.PI / 180.0;
                Code(100, "AcDbEllipse");
                P(10, ellipse.Center);
                P(11, ellipse.MajorAxis / 2 * Math.Cos(rotation), ellipse.MajorAxis / 2 * Math.Sin(rotation), 0);
                D(40, ellipse.MajorAxis == 0 ? 1 : ellipse.MinorAxis / ellipse.MajorAxis);
                D(41, ellipse.StartAngle * Math.PI / 180.0);
                D(42, ellipse.IsFullEllipse ? 2 * Math.PI : ellipse.EndAngle * Math.PI / 180.0);
                break;
            case Solid solid:
                Code(100, "AcDbTrace");
                P(10, solid.FirstVertex);
                P(11, solid.SecondVertex);
                P(12, solid.ThirdVertex);
                P(13, solid.FourthVertex);
                break;
            case Point point:
                Code(100, "AcDbPoint");
                P(10, point.Position);
                break;
            case Text text:
                var (horizontal, vertical) = DxfReader.AlignmentCodes[text.Alignment];
                Code(100, "AcDbText");
                P(10, text.Position);
                D(40, text.Height);
                S(1, text.Value);
                D(50, text.Rotation);
                D(41, text.WidthFactor);
                S(7, text.Style.Name);
                I(72, horizontal);
                if (text.Alignment != TextAlignment.BaselineLeft)
                    P(11, text.Position);
                Code(100, "AcDbText");
                I(73, vertical);
                break;
            case MText text:
                Code(100, "AcDbMText");
                P(10, text.Position);
                D(40, text.Height);
                D(41, text.RectangleWidth);
                I(71, text.AttachmentPoint);
                I(72, 1);
                string value = unicode ? text.Value : Escape(text.Value);
                for (; value.Length > 250; value = value[250..])
                    Code(3, value[..250]);
                Code(1, value);
                S(7, text.Style.Name);
                P(11, Math.Cos(text.Rotation * Math.PI / 180.0), Math.Sin(text.Rotation * Math.PI / 180.0), 0);
                break;
            case Insert insert:
                Code(100, "AcDbBlockReference");
                S(2, insert.Block.Name);
                P(10, insert.Position);
                D(41, insert.Scale.X);
                D(42, insert.Scale.Y);
                D(43, insert.Scale.Z);
                D(50, insert.Rotation);
                break;
            case Hatch hatch:
                WriteHatch(hatch);
                break;
            case Viewport viewport:
                Code(100, "AcDbViewport");
                P(10, viewport.Center);
                D(40, viewport.Width);
                D(41, viewport.Height);
                I(68, 1);
                I(69, 2);
                D(12, viewport.ViewCenter.X);
                D(22, viewport.ViewCenter.Y);
                P(16, 0, 0, 1);
                P(17, 0, 0, 0);
                D(45, viewport.ViewHeight);
                I(90, 0);
                break;
            case Image image:
                var definition = image.Definition;
                Code(100, "AcDbRasterImage");
                I(90, 0);
                P(10, image.Position);
                P(11, image.Width / Math.Max(1, definition.Width), 0, 0);
                P(12, 0, image.Height / Math.Max(1, definition.Height), 0);
                D(13, definition.Width);
                D(23, definition.Height);
                Code(340, images[definition]);
                I(70, 7);
                I(280, 0);
                I(281, 50);
                I(282, 50);
                I(283, 0);
                break;
        }
    }

    private void WritePolyline(Polyline2D polyline)
    {
        var vertexes = polyline.Vertexes;
        bool constant = vertexes.Count > 0 && vertexes.All(v => v.StartWidth == vertexes[0].StartWidth && v.EndWidth == vertexes[0].StartWidth);
        Code(100, "AcDbPolyline");
        I(90, vertexes.Count);
        I(70, polyline.IsClosed ? 1 : 0);
        if (constant)
            D(43, vertexes[0].StartWidth);
        if (polyline.Elevation != 0)
            D(38, polyline.Elevation);
        foreach (var vertex in vertexes)
        {
            D(10, vertex.Position.X);
            D(20, vertex.Position.Y);
            if (!constant)
            {
                D(40, vertex.StartWidth);
                D(41, vertex.EndWidth);
            }

            if (vertex.Bulge != 0)
                D(42, vertex.Bulge);
        }
    }

    private void WriteHatch(Hatch hatch)
    {
        Code(100, "AcDbHatch");
        P(10, 0, 0, 0);
        P(210, 0, 0, 1);
        S(2, hatch.Pattern.Name);
        I(70, hatch.Pattern.IsSolid ? 1 : 0);
        I(71, hatch.Associative ? 1 : 0);
        I(91, hatch.BoundaryPaths.Count);
        foreach (var path in hatch.BoundaryPaths)
        {
            if (path.Edges is [HatchBoundaryPath.Polyline polyline])
            {
                bool bulges = polyline.Vertexes.Any(v => v.Z != 0);
                I(92, 3); // external, polyline
                I(72, bulges ? 1 : 0);
                I(73, polyline.IsClosed ? 1 : 0);
                I(93, polyline.Vertexes.Length);
                foreach (var vertex in polyline.Vertexes)
                {
                    D(10, vertex.X);
                    D(20, vertex.Y);
                    if (bulges)
                        D(42, vertex.Z);
                }
            }
            else
            {
                var lines = path.Edges.OfType<HatchBoundaryPath.Line>().ToList();
                I(92, 1);
                I(93, lines.Count);
                foreach (var line in lines)
                {
                    I(72, 1);
                    D(10, line.Start.X);
                    D(20, line.Start.Y);
                    D(11, line.End.X);
                    D(21, line.End.Y);
                }
            }

            I(97, 0);
        }

        I(75, 0);
        I(76, 1);
        if (!hatch.Pattern.IsSolid)
        {
            D(52, 0);
            D(41, 1);
            I(77, 0);
            I(78, 0);
        }

        I(98, 0);
    }

    /// <summary>An entity kept as read: its own codes, less the handles and placement this file gives it anew.</summary>
    private void WriteUnknown(UnknownEntity entity, Record record)
    {
        Code(0, entity.CodeName);
        Code(5, NewHandle());
        Code(330, record.Handle);
        bool inGroup = false;
        foreach (var (code, value) in entity.Codes)
        {
            if (code == 102)
            {
                inGroup = value.StartsWith('{');
                continue;
            }

            if (inGroup || code is 5 or 330 or 360 or 67 or 410)
                continue;
            Code(code, value);
            if (code == 100 && value == "AcDbEntity" && record.Paper)
                I(67, 1);
        }
    }
}
