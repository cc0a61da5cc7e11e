/*
 * Turns a plan into an AutoLISP script that rebuilds it as native AutoCAD entities and saves it as
 * a DWG. Write builds a netDxf drawing with paper space off, then Script walks that drawing's
 * linetypes, layers, text styles and entities, emitting one line per record, with layer names
 * remapped through LayerName. The script switches snaps and dialogs off, sets metric units,
 * creates the entities, sets angle conventions, zooms, saves, restores OSMODE, FILEDIA and CMDDIA,
 * and finally writes a marker file holding the entity count. UniquePath chooses a script path
 * whose .scr and matching .dwg do not exist yet.
 */
using System.Globalization;
using System.Text;
using DalveDex.Export.Dxf;
using DalveDex.Layout;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;

namespace DalveDex.Export.AutoCad;

/// <summary>
/// Writes an AutoCAD script that recreates a plan as native entities and saves it as a DWG beside the script.
/// </summary>
public static class AutoCadScriptWriter
{
    /// <summary>
    /// Each family maps to four file names indexed as FontFile computes them: 0 regular, 1 bold, 2
    /// italic, 3 bold italic; Tahoma repeats its regular and bold files in the italic slots, and
    /// lookup ignores case.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> FontFiles { get; } = new Dictionary<string, string[]>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["Segoe UI"] = ["segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"],
        ["Arial"] = ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
        ["Times New Roman"] = ["times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf"],
        ["Calibri"] = ["calibri.ttf", "calibrib.ttf", "calibrii.ttf", "calibriz.ttf"],
        ["Tahoma"] = ["tahoma.ttf", "tahomabd.ttf", "tahoma.ttf", "tahomabd.ttf"],
        ["Verdana"] = ["verdana.ttf", "verdanab.ttf", "verdanai.ttf", "verdanaz.ttf"],
    };
    /// <summary>
    /// Plan layer names without an explicit entry get the prefix, with underscores turned into
    /// hyphens and the name upper-cased, e.g. "trees_old" becomes "BRIDADEX-TREES-OLD".
    /// </summary>
    public static string LayerName(string planLayer) => planLayer switch
    {
        "FRAME" => "BRIDADEX-BORDER",
        "BOUNDARY" => "BRIDADEX-PARCEL",
        "POINTS" => "BRIDADEX-POINTS",
        "LABELS" => "BRIDADEX-POINT-LABELS",
        "BEARINGS" => "BRIDADEX-BEARINGS",
        "DISTANCES" => "BRIDADEX-DISTANCES",
        "CONTROL" => "BRIDADEX-CONTROL",
        "CONTROL-LABELS" => "BRIDADEX-CONTROL-LABELS",
        "CONTROL-TRAVERSE" => "BRIDADEX-NL",
        "CONTROL_TIES" => "BRIDADEX-LEADERS",
        "CONTROL-CAL" => "BRIDADEX-CAL",
        "TEMPLATE" or "TITLE_BLOCK" => "BRIDADEX-TITLE",
        "NORTH_ARROW" => "BRIDADEX-NORTH",
        "SCALE" => "BRIDADEX-SCALE",
        "ROADS-EXISTING" or "ROADS-PROPOSED" or "ROAD-LABELS" => "BRIDADEX-ROADS",
        _ => "BRIDADEX-" + planLayer.Replace('_', '-').ToUpperInvariant(),
    };

    public static string UniquePath(string folder, string project, DateTime now)
    {
        // Invalid file-name characters and spaces become underscores, and a blank project name
        // falls back to "BRIDADEX"; the timestamp has minute resolution, so the loop below
        // separates runs within the same minute.
        var stem = new string([.. (string.IsNullOrWhiteSpace(project) ? "BRIDADEX" : project)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c)]) + "_" +
            now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, stem + ".scr");
        // Starts at 2, so the first collision yields "stem_2.scr", then "stem_3.scr"; the .dwg is
        // checked too because Write saves the drawing beside the script under the same stem.
        for (var n = 2; File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".dwg")); n++)
            path = Path.Combine(folder, stem + "_" + n.ToString(CultureInfo.InvariantCulture) + ".scr");
        return path;
    }

    /// <summary>
    /// Metadata may be null and falls back to ExportMetadata.Empty; the script's folder is created
    /// before anything is written.
    /// </summary>
    public static AutoCadScriptResult Write(PlanDocument document, string scriptPath, IAutoCadScriptProfile profile, ExportMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(document); ArgumentException.ThrowIfNullOrWhiteSpace(scriptPath); ArgumentNullException.ThrowIfNull(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(scriptPath))!);
        var drawing = DxfPlanWriter.Build(document, new DxfExportOptions { IncludePaperSpace = false }, metadata ?? ExportMetadata.Empty, null, scriptPath);
        var dwg = Path.ChangeExtension(Path.GetFullPath(scriptPath), ".dwg");
        var marker = Path.ChangeExtension(Path.GetFullPath(scriptPath), ".done");
        // A leftover marker is removed so that its reappearance can only come from this script
        // finishing.
        if (File.Exists(marker)) File.Delete(marker);
        var (content, entities) = Script(drawing, profile, dwg, marker);
        // UTF-8 without a byte-order mark, so the file begins directly with the header comment
        // line.
        File.WriteAllText(scriptPath, content, new UTF8Encoding(false));
        return new AutoCadScriptResult(Path.GetFullPath(scriptPath), dwg, marker, entities);
    }

    /// <summary>
    /// Returns the script text and the count of entity lines it emits, including one per hatch
    /// triangle and one per image attempt.
    /// </summary>
    public static (string Content, int Entities) Script(DxfDocument drawing, IAutoCadScriptProfile profile, string dwgPath, string markerPath)
    {
        ArgumentNullException.ThrowIfNull(drawing); ArgumentNullException.ThrowIfNull(profile);
        var sb = new StringBuilder();
        void L(string line) => sb.Append(line).Append("\r\n");
        // Shared group codes: 8 is the remapped layer, then colour, 6 the linetype (ByLayer and
        // ByBlock written as Continuous), 370 the lineweight's integer value.
        string Common(EntityObject e) =>
            $"'(8 . \"{LayerName(e.Layer.Name)}\"){Colour(e.Color)} '(6 . \"{(e.Linetype.Name is "ByLayer" or "ByBlock" ? "Continuous" : e.Linetype.Name)}\") '(370 . {(int)e.Lineweight})";
        // Uses the current time, so two runs over the same drawing produce different text.
        L($"; BRIDADEX drawing for {profile.Name} — generated {DateTime.Now:yyyy-MM-dd HH:mm}. Units: metres; coordinates exactly as surveyed.");
        L("(setvar \"CMDECHO\" 0)");
        // The five values are kept in order; the restore line reads indexes 0 to 2 only.
        L("(setq bridadex:saved (mapcar 'getvar '(\"OSMODE\" \"FILEDIA\" \"CMDDIA\" \"ANGBASE\" \"ANGDIR\")))");
        // Object snaps and dialogs off so entities land on exact coordinates and the save runs without prompts.
        L("(setvar \"OSMODE\" 0)(setvar \"FILEDIA\" 0)(setvar \"CMDDIA\" 0)");
        // Metres and two-decimal display precision, independent of workstation regional settings.
        L("(setvar \"INSUNITS\" 6)(setvar \"LUNITS\" 2)(setvar \"LUPREC\" 2)(setvar \"AUNITS\" 0)(setvar \"AUPREC\" 2)(setvar \"MEASUREMENT\" 1)");
        // Loads the Visual LISP extensions that the vl-catch-all-apply, vla-put-* and vlax-* calls
        // further down rely on.
        L("(vl-load-com)");
        foreach (var type in drawing.Linetypes.Where(l => !IsBuiltIn(l.Name)))
        {
            // Linetypes named BRIDADEX_ are defined inline from their dash lengths; any other name
            // is loaded from acadiso.lin inside vl-catch-all-apply, so an unknown name does not
            // stop the script.
            if (type.Name.StartsWith("BRIDADEX_", StringComparison.Ordinal))
            {
                // Only simple segments count. For lengths 2 and -1: 73 is 2, 40 is the absolute
                // total 3, and the 49 entries are 2 and -1.
                var segs = type.Segments.OfType<LinetypeSimpleSegment>().Select(d => d.Length).ToList();
                L($"(if (not (tblsearch \"LTYPE\" \"{type.Name}\")) (entmake (list '(0 . \"LTYPE\") '(100 . \"AcDbSymbolTableRecord\") '(100 . \"AcDbLinetypeTableRecord\") '(2 . \"{type.Name}\") '(70 . 0) '(3 . \"BRIDADEX\") '(72 . 65) '(73 . {segs.Count}) '(40 . {N(segs.Sum(Math.Abs))}){string.Concat(segs.Select(d => " '(49 . " + N(d) + ") '(74 . 0)"))})))");
            }
            else L($"(if (not (tblsearch \"LTYPE\" \"{type.Name}\")) (vl-catch-all-apply 'vl-cmdf (list \"_.-LINETYPE\" \"_L\" \"{type.Name}\" \"acadiso.lin\" \"\")))");
        }
        // Layer "0" already exists and is skipped. Several plan layers such as the ROADS ones map
        // to one name; tblsearch makes every repeat a no-op.
        foreach (var layer in drawing.Layers.Where(l => l.Name != "0"))
            L($"(if (not (tblsearch \"LAYER\" \"{LayerName(layer.Name)}\")) (entmake (list '(0 . \"LAYER\") '(100 . \"AcDbSymbolTableRecord\") '(100 . \"AcDbLayerTableRecord\") '(2 . \"{LayerName(layer.Name)}\") '(70 . 0){Colour(layer.Color)} '(6 . \"Continuous\"))))");

        // Maps each source style name to its generated name; every text's style is registered here
        // before the text loop looks it up.
        var styles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var text in drawing.Entities.Texts)
        {
            var source = text.Style.Name; if (styles.ContainsKey(source)) continue;
            // "Segoe UI" becomes "BRIDADEX_SEGOEUI"; names differing only in punctuation collapse
            // into one style, and the later entmake is skipped by tblsearch.
            var name = "BRIDADEX_" + new string([.. source.Where(char.IsLetterOrDigit)]).ToUpperInvariant();
            styles[source] = name;
            L($"(if (not (tblsearch \"STYLE\" \"{name}\")) (entmake (list '(0 . \"STYLE\") '(100 . \"AcDbSymbolTableRecord\") '(100 . \"AcDbTextStyleTableRecord\") '(2 . \"{name}\") '(70 . 0) '(40 . 0.0) '(41 . 1.0) '(50 . 0.0) '(71 . 0) '(42 . 2.5) '(3 . \"{FontFile(text.Style)}\") '(4 . \"\"))))");
        }

        var count = 0;
        foreach (var line in drawing.Entities.Lines)
        {
            L($"(entmake (list '(0 . \"LINE\") {Common(line)} '(10 {P(line.StartPoint.X, line.StartPoint.Y)}) '(11 {P(line.EndPoint.X, line.EndPoint.Y)})))"); count++;
        }
        foreach (var pl in drawing.Entities.Polylines2D)
        {
            var vertexes = new StringBuilder();
            // Each vertex carries its start and end widths and its bulge; 90 holds the vertex
            // count and 70 is 1 when closed.
            foreach (var v in pl.Vertexes) vertexes.Append(CultureInfo.InvariantCulture, $" '(10 {P(v.Position.X, v.Position.Y)}) '(40 . {N(v.StartWidth)}) '(41 . {N(v.EndWidth)}) '(42 . {N(v.Bulge)})");
            L($"(entmake (list '(0 . \"LWPOLYLINE\") '(100 . \"AcDbEntity\") {Common(pl)} '(100 . \"AcDbPolyline\") '(90 . {pl.Vertexes.Count}) '(70 . {(pl.IsClosed ? 1 : 0)}){vertexes}))"); count++;
        }
        foreach (var c in drawing.Entities.Circles)
        {
            L($"(entmake (list '(0 . \"CIRCLE\") {Common(c)} '(10 {P(c.Center.X, c.Center.Y)}) '(40 . {N(c.Radius)})))"); count++;
        }
        foreach (var a in drawing.Entities.Arcs)
        {
            // netDxf arc angles are in degrees while entmake takes radians: 90 becomes 1.570796327
            // after N's nine-decimal rounding.
            L($"(entmake (list '(0 . \"ARC\") {Common(a)} '(10 {P(a.Center.X, a.Center.Y)}) '(40 . {N(a.Radius)}) '(50 . {N(a.StartAngle * Math.PI/180)}) '(51 . {N(a.EndAngle * Math.PI/180)})))"); count++;
        }
        foreach (var s in drawing.Entities.Solids)
        {
            L($"(entmake (list '(0 . \"SOLID\") {Common(s)} '(10 {P(s.FirstVertex.X, s.FirstVertex.Y)}) '(11 {P(s.SecondVertex.X, s.SecondVertex.Y)}) '(12 {P(s.ThirdVertex.X, s.ThirdVertex.Y)}) '(13 {P(s.FourthVertex.X, s.FourthVertex.Y)})))"); count++;
        }
        foreach (var h in drawing.Entities.Hatches)
        {
            // Each hatch boundary ring is filled as a fan of SOLID triangles from its first vertex.
            foreach (var path in h.BoundaryPaths)
            {
                // The ring uses the start of each line edge; with no line edges it falls back to
                // the first polyline edge's vertices, and other edge kinds are ignored.
                var ring = path.Edges.OfType<HatchBoundaryPath.Line>().Select(e => e.Start).ToList();
                if (ring.Count == 0 && path.Edges.OfType<HatchBoundaryPath.Polyline>().FirstOrDefault() is { } poly)
                    ring = [.. poly.Vertexes.Select(v => new Vector2(v.X, v.Y))];
                // A ring of n vertices gives n-2 triangles, so a square gives (0,1,2) and (0,2,3);
                // repeating the third corner as the fourth makes each SOLID a triangle. Rings with
                // fewer than three vertices give none.
                for (var i = 1; i + 1 < ring.Count; i++)
                { L($"(entmake (list '(0 . \"SOLID\") {Common(h)} '(10 {P(ring[0].X, ring[0].Y)}) '(11 {P(ring[i].X, ring[i].Y)}) '(12 {P(ring[i + 1].X, ring[i + 1].Y)}) '(13 {P(ring[i + 1].X, ring[i + 1].Y)})))"); count++; }
            }
        }
        foreach (var t in drawing.Entities.Texts)
        {
            // DXF horizontal justification: 0 left, 1 center, 2 right, all on the baseline.
            var justification = t.Alignment switch
            {
                TextAlignment.BaselineCenter => 1,
                TextAlignment.BaselineRight => 2,
                _ => 0,
            };
            // `11` is the alignment point for non-left justifications; writing the same position as `10`
            // keeps such labels from displaying at AutoCAD's default 0,0.
            var p = P(t.Position.X, t.Position.Y);
            // Rotation is converted to radians; the value is escaped by Lisp, and 73 . 0 keeps the
            // text on its baseline.
            L($"(entmake (list '(0 . \"TEXT\") {Common(t)} '(7 . \"{styles[t.Style.Name]}\") '(10 {p}) '(40 . {N(t.Height)}) (cons 1 \"{Lisp(t.Value)}\") '(50 . {N(t.Rotation * Math.PI/180)}) '(72 . {justification}) '(73 . 0) '(11 {p})))"); count++;
        }
        foreach (var image in drawing.Entities.Images)
        {
            // Forward slashes keep the path from producing AutoLISP escape sequences.
            var token = image.Definition.File.Replace('\\', '/');
            // Attaches at the insertion point with scale 1 and rotation 0; only on success are
            // width, height and layer set on the last entity. The count rises whether or not the
            // attach worked.
            L($"(if (not (vl-catch-all-error-p (vl-catch-all-apply 'vl-cmdf (list \"_.-IMAGE\" \"_A\" \"{Lisp(token)}\" \"{P2(image.Position.X, image.Position.Y)}\" \"1\" \"0\")))) (progn (vla-put-ImageWidth (vlax-ename->vla-object (entlast)) {N(image.Width)}) (vla-put-ImageHeight (vlax-ename->vla-object (entlast)) {N(image.Height)}) (vla-put-Layer (vlax-ename->vla-object (entlast)) \"{LayerName(image.Layer.Name)}\")))");
            count++;
        }

        // Set after all entities, so the saved drawing reads angles from north, clockwise, without
        // affecting the radian values passed to entmake.
        L("(setvar \"ANGBASE\" (/ pi 2.0))(setvar \"ANGDIR\" 1)");
        L("(vl-catch-all-apply 'vl-cmdf (list \"_.ZOOM\" \"_E\"))");
        L($"(vl-catch-all-apply 'vl-cmdf (list \"_.SAVEAS\" \"{profile.SaveAsFormat}\" \"{Lisp(dwgPath.Replace('\\', '/'))}\"))");
        L("(setvar \"OSMODE\" (nth 0 bridadex:saved))(setvar \"FILEDIA\" (nth 1 bridadex:saved))(setvar \"CMDDIA\" (nth 2 bridadex:saved))");
        // Written after the save, so the marker with its count appears only once the script has
        // run that far.
        L($"(progn (setq bridadex:f (open \"{Lisp(markerPath.Replace('\\', '/'))}\" \"w\")) (write-line \"{count}\" bridadex:f) (close bridadex:f))");
        // The final bare princ ends the script quietly, without echoing a return value.
        L("(princ \"\\nBRIDADEX drawing complete.\")(princ)");
        return (sb.ToString(), count);
    }

    private static bool IsBuiltIn(string name) => name is "ByLayer" or "ByBlock" or "Continuous";
    /// <summary>
    /// A blank or unknown family falls back to the Segoe UI files; Arial bold italic gives index 1
    /// + 2 = 3, "arialbi.ttf".
    /// </summary>
    private static string FontFile(TextStyle style)
    {
        var family = string.IsNullOrWhiteSpace(style.FontFamilyName) ? "Segoe UI" : style.FontFamilyName;
        var files = FontFiles.TryGetValue(family, out var found) ? found : FontFiles["Segoe UI"];
        var i = (style.FontStyle.HasFlag(FontStyle.Bold) ? 1 : 0) + (style.FontStyle.HasFlag(FontStyle.Italic) ? 2 : 0);
        return files[i];
    }
    /// <summary>
    /// True colour writes the nearest ACI index plus code 420 packed as R·65536 + G·256 + B; for
    /// 255,128,0 that is 16744448.
    /// </summary>
    private static string Colour(AciColor c) => c.IsByLayer ? " '(62 . 256)" : c.UseTrueColor ? string.Create(CultureInfo.InvariantCulture, $" '(62 . {AciColor.FromTrueColor(AciColor.ToTrueColor(c)).Index}) '(420 . {c.R * 65536 + c.G * 256 + c.B})") : string.Create(CultureInfo.InvariantCulture, $" '(62 . {c.Index})");
    // Invariant culture and at most nine decimals keep numbers readable by AutoLISP whatever the workstation locale.
    private static string N(double v) => v.ToString("0.#########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Space-separated with z 0.0, as DXF point lists take.
    /// </summary>
    private static string P(double x, double y) => N(x) + " " + N(y) + " 0.0";
    /// <summary>
    /// Comma-separated x,y, the form the IMAGE command's point prompt takes.
    /// </summary>
    private static string P2(double x, double y) => N(x) + "," + N(y);
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the added escapes are not doubled
    /// again: a"b becomes a\"b.
    /// </summary>
    private static string Lisp(string text) => text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
}

/// <summary>
/// Name appears in the script's header comment and SaveAsFormat is passed as the SAVEAS format
/// argument.
/// </summary>
public interface IAutoCadScriptProfile
{
    string Name { get; }
    string Release { get; }
    string SaveAsFormat { get; }
    string ProgId { get; }
}
