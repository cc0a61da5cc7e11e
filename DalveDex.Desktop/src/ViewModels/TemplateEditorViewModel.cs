/*
 * Backs an interactive sheet-template editor. It holds an editable copy of a SheetTemplate's
 * entities, whose points are fractions of the paper, next to region rows kept in millimetres, and
 * Build folds both back into a new template that becomes Preview. Pointer handlers, commands and
 * inspector properties change the entity list or the region rows, and most of them end in
 * EntitiesChanged or Changed, which rebuild the text rows, raise notifications and recompute
 * Preview. Undo and redo keep whole snapshots of entities, regions and paper: most commands call
 * Checkpoint before changing anything, while a pointer move or resize pushes one snapshot when it
 * ends. Selection is a list of entity indices with the primary one first, and grouped entities are
 * selected, moved, aligned and distributed as one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Layout.Templates;

namespace DalveDex.Desktop.ViewModels;

/// <summary>
/// Lets a surveyor recompose a company sheet and see the result. The document
/// edited is the same <see cref="SheetTemplate"/> the renderer consumes.
/// </summary>
public sealed partial class TemplateEditorViewModel : ObservableObject
{
    /// <summary>
    /// The template passed in. Build copies it with the edited values, so any field the editor
    /// never sets, such as SourceFile and SourceUnits read by Summary, keeps the original's value.
    /// </summary>
    private readonly SheetTemplate original;

    /// <summary>
    /// Generated observable properties; each has a partial On...Changed hook further down that
    /// calls Changed, so toggling one rebuilds Preview.
    /// </summary>
    [ObservableProperty] private string northArrowStyle;
    [ObservableProperty] private bool maskFixedRegions;
    [ObservableProperty] private bool drawBehindFixedRegions;

    /// <summary>
    /// Paper name and size in millimetres are plain fields, not observable properties, so code that
    /// changes them raises Summary itself and calls EntitiesChanged. Region rows, snapping and hit
    /// tests all convert through these values.
    /// </summary>
    private string paperName;
    private double paperWidth;
    private double paperHeight;
    [ObservableProperty] private string name;
    [ObservableProperty] private bool drawHeading;
    [ObservableProperty] private bool usePlanInk;
    /// <summary>
    /// The region row picked in the regions list. Changing it only refreshes SelectedBox and
    /// SelectionHandles, which show this region while EditViewport is on.
    /// </summary>
    [ObservableProperty] private TemplateRegionRow? selectedRegion;

    /// <summary>
    /// 1.5 mm is both the snapping distance in SnapMove and the hit margin round objects in
    /// ObjectAt.
    /// </summary>
    private const double SnapMillimetres = 1.5;
    /// <summary>
    /// A 10 mm page margin, used by the snapping lines, the alignment targets and the signature
    /// block's placement, and as the upper limit for line weight.
    /// </summary>
    private const double Margin = 10;
    /// <summary>
    /// The pointer gesture in progress. It is null between PointerUp and the next PointerDown, and
    /// PointerMove and PointerUp do nothing without it.
    /// </summary>
    private Gesture? gesture;
    /// <summary>
    /// Spacing chosen in the editor. While it is null, Build keeps the original template's spacing;
    /// CurrentSpacing fills it on first read by measuring.
    /// </summary>
    private TemplateSpacing? spacing;
    /// <summary>
    /// True while SetSpacing replaces the entities, so RefreshSpacing and the spacing-pair
    /// callbacks fired by that rebuild return at once.
    /// </summary>
    private bool applyingSpacing;
    /// <summary>
    /// When on, the selected region is what SelectedBox and SelectionHandles report. On entry that
    /// region is the drawing area, and the ViewportPointer methods drive its edits.
    /// </summary>
    [ObservableProperty] private bool editViewport;
    /// <summary>
    /// Drawing-area drag state: the grab point and the region's box in paper ratios, plus the
    /// handle index, which is null when the whole box moves.
    /// </summary>
    private (Point Start, Rect Box, int? Handle)? viewportGesture;

    public TemplateEditorViewModel(SheetTemplate template)
    {
        // A null template throws here, before any field is read.
        ArgumentNullException.ThrowIfNull(template);
        original = template;
        northArrowStyle = NorthArrowStyles.OverrideName(template.NorthArrowStyle) ?? "Use default";
        paperName = template.PaperName;
        paperWidth = template.PaperWidthMillimetres;
        paperHeight = template.PaperHeightMillimetres;
        name = template.Name;
        maskFixedRegions = template.MaskFixedRegions;
        drawBehindFixedRegions = template.DrawBehindFixedRegions;
        drawHeading = template.DrawHeading;
        usePlanInk = template.UsePlanInk;
        // Regions are stored as fractions of the paper, while rows hold millimetres rounded to 0.1
        // mm. For example, X = 0.25 on a 420 mm wide sheet becomes 105.0. Add also subscribes the
        // row, so its edits refresh the preview.
        foreach (TemplateRegion region in template.Regions)
            Add(new TemplateRegionRow
            {
                Kind = region.Kind, Name = region.Name,
                X = Math.Round(region.X * template.PaperWidthMillimetres, 1),
                Y = Math.Round(region.Y * template.PaperHeightMillimetres, 1),
                Width = Math.Round(region.Width * template.PaperWidthMillimetres, 1),
                Height = Math.Round(region.Height * template.PaperHeightMillimetres, 1),
                Anchor = region.Anchor,
            });
        // Each text row keeps its entity's index in the list; Build uses that index to write the
        // row's field choice back.
        for (int i = 0; i < template.Entities.Count; i++)
        {
            TemplateEntity entity = template.Entities[i];
            // Only text entities with visible characters get a row. Other kinds and blank texts
            // are skipped, but their indices still count.
            if (entity is not { Kind: TemplateEntityKind.Text } || entity.Text.Trim().Length == 0) continue;
            TemplateTextRow row = new(i, entity.Text, entity.Field);
            row.PropertyChanged += (_, _) => Changed();
            Texts.Add(row);
        }
        // The first preview is built from the state just copied. Build reads Entities, which
        // copies the original entities on this first use.
        Preview = Build();
    }

    /// <summary>
    /// Region rows in millimetres. Add subscribes each one to OnRowChanged, so any edit rebuilds
    /// Preview.
    /// </summary>
    public ObservableCollection<TemplateRegionRow> Regions { get; } = [];
    public ObservableCollection<TemplateTextRow> Texts { get; } = [];
    /// <summary>
    /// Choice lists for the view, taken from the enum values.
    /// </summary>
    public static IReadOnlyList<TemplateRegionKind> RegionKinds { get; } =
        Enum.GetValues<TemplateRegionKind>();
    public static IReadOnlyList<TemplateAnchor> Anchors { get; } = Enum.GetValues<TemplateAnchor>();

    /// <summary>Static text first, so a surveyor can leave a field off entirely.</summary>
    public static IReadOnlyList<string> FieldChoices { get; } = new[] { "(static text)" }
        .Concat(TemplateFields.All).ToArray();

    /// <summary>
    /// Names of the offered paper sizes, which ChangePaper and ConvertPaper look up again through
    /// PaperSize.FromName.
    /// </summary>
    public static IReadOnlyList<string> PaperChoices { get; } =
        [.. PaperSize.Offered.Select(p => p.Name)];

    /// <summary>
    /// The latest result of Build, refreshed by Changed after each edit.
    /// </summary>
    public SheetTemplate Preview { get; private set; }

    /// <summary>
    /// Width greater than height reads as landscape, so a square sheet reads as portrait; 420 by
    /// 297 gives "landscape, 420 × 297 mm" after the name. The source sentence is added only when
    /// the original names a source file.
    /// </summary>
    public string Summary => $"{paperName} {(paperWidth > paperHeight ? "landscape" : "portrait")}, "
        + $"{paperWidth:0.#} × {paperHeight:0.#} mm"
        + (original.SourceFile.Length > 0
            ? $". From {original.SourceFile} ({original.SourceUnits}); the DXF itself is not changed."
            : string.Empty);

    /// <summary>
    /// Empty means the regions are usable. Otherwise it holds the first rule broken, checked in
    /// order: exactly one drawing area, then a positive width and height for every region. Changed
    /// raises it after each edit.
    /// </summary>
    public string Problem
    {
        get
        {
            int drawings = Regions.Count(r => r.Kind == TemplateRegionKind.DrawingArea);
            if (drawings != 1)
                return "Mark exactly one drawing area: where BRIDADEX draws the survey.";
            return Regions.Any(r => r.Width <= 0 || r.Height <= 0)
                ? "Every region needs a width and a height."
                : string.Empty;
        }
    }

    /// <summary>
    /// The new region starts 10 mm from the top-left corner, a third of the paper wide and a sixth
    /// high, rounded to 0.1 mm. On a 420 × 297 sheet that is 140 × 49.5 mm.
    /// </summary>
    public void AddRegion(TemplateRegionKind kind)
    {
        TemplateRegionRow row = new()
        {
            Kind = kind,
            Name = kind == TemplateRegionKind.DrawingArea ? "Drawing area" : kind.ToString(),
            X = 10,
            Y = 10,
            Width = Math.Round(paperWidth / 3, 1),
            Height = Math.Round(paperHeight / 6, 1),
        };
        // Add subscribes the row before it is selected, and Changed then refreshes Preview and
        // Problem.
        Add(row);
        SelectedRegion = row;
        Changed();
    }

    /// <summary>The safe choice before free editing: one drawing area spanning the
    /// paper.</summary>
    public void ResetDrawingAreaToFullPaper()
    {
        // The checkpoint comes first, so undo restores the regions as they were before the reset.
        Checkpoint();
        // Only the first drawing area is reset. A new one is made and added only when none exists.
        TemplateRegionRow? drawing = Regions.FirstOrDefault(r => r.Kind == TemplateRegionKind.DrawingArea);
        drawing ??= new() { Kind = TemplateRegionKind.DrawingArea, Name = "Drawing area" };
        if (!Regions.Contains(drawing)) Add(drawing);
        drawing.X = drawing.Y = 0;
        drawing.Width = paperWidth;
        drawing.Height = paperHeight;
        SelectedRegion = drawing;
        Changed();
    }

    /// <summary>Largest clear rectangle between existing objects that could hold a
    /// drawing area. Deliberately conservative: if no useful space exists, nothing
    /// changes.</summary>
    public void FitDrawingAreaToAvailableSpace()
    {
        // Candidate edges are the paper's edges and every non-drawing region's edges that lie on
        // the paper, sorted with duplicates removed.
        List<TemplateRegionRow> fixedRegions = Regions.Where(r => r.Kind != TemplateRegionKind.DrawingArea).ToList();
        double[] xs = new double[] { 0, paperWidth }.Concat(fixedRegions.SelectMany(r => new[] { r.X, r.X + r.Width }))
            .Where(x => x >= 0 && x <= paperWidth).Distinct().Order().ToArray();
        double[] ys = new double[] { 0, paperHeight }.Concat(fixedRegions.SelectMany(r => new[] { r.Y, r.Y + r.Height }))
            .Where(y => y >= 0 && y <= paperHeight).Distinct().Order().ToArray();
        (double x, double y, double w, double h) best = default;
        // Every pair of x edges with every pair of y edges forms a candidate box. Example: on 420
        // × 297 paper with one region from x 320 to 420 over the full height, xs is {0, 320, 420}
        // and the best clear box is 0..320 by 0..297.
        foreach (double x in xs)
            foreach (double right in xs.Where(v => v > x))
                foreach (double y in ys)
                    foreach (double bottom in ys.Where(v => v > y))
                    {
                        // A candidate no larger than the best so far is skipped before the overlap
                        // test, so the first of equal areas wins.
                        if ((right - x) * (bottom - y) <= best.w * best.h) continue;
                        // The overlap test uses strict comparisons, so a box that only touches a
                        // fixed region's edge still counts as clear.
                        bool clear = !fixedRegions.Any(r => r.X < right && r.X + r.Width > x
                            && r.Y < bottom && r.Y + r.Height > y);
                        if (clear) best = (x, y, right - x, bottom - y);
                    }
        // When no clear area is found, the template stays as it is and no checkpoint is taken.
        if (best.w <= 0 || best.h <= 0) return;
        // This adds the drawing area if needed, selects it and records the undo checkpoint; the
        // fitted box then overwrites the full-paper size.
        ResetDrawingAreaToFullPaper();
        SelectedRegion!.X = best.x;
        SelectedRegion.Y = best.y;
        SelectedRegion.Width = best.w;
        SelectedRegion.Height = best.h;
        Changed();
    }

    /// <summary>Change the paper while every entity keeps its millimetre position;
    /// optionally stretch the drawing area over the whole new sheet.</summary>
    public void ResizePaperPreservingElements(string paper, bool landscape, bool fullViewport,
        double customWidth = 0, double customHeight = 0)
    {
        // An unknown name or Custom takes the custom sizes. A named size takes its long side
        // across for landscape and its short side for portrait.
        PaperSize? size = PaperSize.FromName(paper);
        double sizeWidth = size is null || size.Name == "Custom"
            ? customWidth : landscape ? size.LongSideMillimetres : size.ShortSideMillimetres;
        double sizeHeight = size is null || size.Name == "Custom"
            ? customHeight : landscape ? size.ShortSideMillimetres : size.LongSideMillimetres;
        // A side under 50 mm, or a non-finite size, leaves everything unchanged, with no
        // checkpoint.
        if (!double.IsFinite(sizeWidth) || !double.IsFinite(sizeHeight) || sizeWidth < 50 || sizeHeight < 50)
            return;
        Checkpoint();
        // Entity points are fractions of the paper, so scaling by old size over new keeps their
        // millimetre positions. Going from 297 to 420 mm wide, a point at 0.5 (148.5 mm) becomes
        // 0.5 × 297 / 420 ≈ 0.354, which is still 148.5 mm. Region rows are already in millimetres
        // and need no change.
        double sx = paperWidth / sizeWidth, sy = paperHeight / sizeHeight;
        for (int i = 0; i < Entities.Count; i++)
            Entities[i] = Entities[i] with
            {
                Points = Entities[i].Points.Select(p => new[] { p[0] * sx, p[1] * sy }).ToList(),
            };
        paperName = paper;
        paperWidth = sizeWidth;
        paperHeight = sizeHeight;
        // Only the first drawing area is stretched over the new sheet.
        if (fullViewport)
        {
            TemplateRegionRow? drawing = Regions.FirstOrDefault(r => r.Kind == TemplateRegionKind.DrawingArea);
            if (drawing is not null) { drawing.X = 0; drawing.Y = 0; drawing.Width = sizeWidth; drawing.Height = sizeHeight; }
        }
        // Summary is computed, so it has to be raised here. EntitiesChanged then rebuilds the text
        // rows, the selection properties and Preview.
        OnPropertyChanged(nameof(Summary));
        EntitiesChanged();
    }

    /// <summary>
    /// Acts on the selected region row, not on entities.
    /// </summary>
    public void RemoveSelected()
    {
        if (SelectedRegion is null) return;
        Regions.Remove(SelectedRegion);
        SelectedRegion = null;
        Changed();
    }

    /// <summary>Map a drag made on the preview, in paper ratios, onto the selected
    /// region, adding one first when none is selected.</summary>
    public void SetSelectedFromDrag(double x, double y, double width, double height)
    {
        // With nothing selected, the first region drawn becomes the drawing area and later ones
        // become FixedText; AddRegion also selects the new row.
        if (SelectedRegion is null)
        {
            AddRegion(Regions.Any(r => r.Kind == TemplateRegionKind.DrawingArea)
                ? TemplateRegionKind.FixedText : TemplateRegionKind.DrawingArea);
        }
        TemplateRegionRow row = SelectedRegion!;
        // Ratios become millimetres rounded to 0.1 mm; for example, x = 0.1 on a 420 mm wide sheet
        // gives 42.0.
        row.X = Math.Round(x * paperWidth, 1);
        row.Y = Math.Round(y * paperHeight, 1);
        row.Width = Math.Round(width * paperWidth, 1);
        row.Height = Math.Round(height * paperHeight, 1);
    }

    /// <summary>The template as it stands now. Text rows apply their field by index.</summary>
    public SheetTemplate Build()
    {
        // The paper size is read once, so every region is divided by the same values.
        double pw = paperWidth, ph = paperHeight;
        // A copy, so applying the text rows' fields leaves the edited Entities list itself
        // unchanged.
        List<TemplateEntity> entities = [.. Entities];
        // Rows whose index is past the end of the list are skipped, and "(static text)" clears the
        // field.
        foreach (TemplateTextRow row in Texts.Where(t => t.Index < entities.Count))
            entities[row.Index] = entities[row.Index] with
                { Field = row.Field == "(static text)" ? null : row.Field };
        // A copy of the original in which unlisted fields keep the original's values. The single
        // supported orientation follows the current shape, so a square sheet counts as portrait. A
        // blank name keeps the original's name. Region rows convert from millimetres back to
        // fractions.
        return original with
        {
            PaperName = paperName,
            PaperWidthMillimetres = pw,
            PaperHeightMillimetres = ph,
            SupportedOrientations = [pw > ph ? PageOrientation.Landscape : PageOrientation.Portrait],
            Name = string.IsNullOrWhiteSpace(Name) ? original.Name : Name.Trim(),
            MaskFixedRegions = MaskFixedRegions,
            DrawBehindFixedRegions = DrawBehindFixedRegions,
            DrawHeading = DrawHeading,
            UsePlanInk = UsePlanInk,
            NorthArrowStyle = NorthArrowStyles.OverrideName(NorthArrowStyle),
            Spacing = spacing ?? original.Spacing,
            Entities = entities,
            Regions = Regions.Select(r => new TemplateRegion
            {
                Kind = r.Kind, Name = r.Name,
                X = r.X / pw, Y = r.Y / ph, Width = r.Width / pw, Height = r.Height / ph,
                Anchor = r.Anchor,
            }).ToList(),
        };
    }

    /// <summary>
    /// Object snapping takes precedence in SnapMove, where grid snapping applies only when this is
    /// off. ApplyGesture snaps to the grid regardless of this setting.
    /// </summary>
    [ObservableProperty] private bool snapToObjects = true;
    public static IReadOnlyList<HorizontalAnchor> HorizontalAnchors { get; } =
        Enum.GetValues<HorizontalAnchor>();
    public static IReadOnlyList<VerticalAnchor> VerticalAnchors { get; } =
        Enum.GetValues<VerticalAnchor>();
    /// <summary>
    /// Alignment names stored on text entities; SelectedAlignment stores anything else as Left.
    /// </summary>
    public static IReadOnlyList<string> Alignments { get; } =
        new[] { "Left", "Centre", "Right" };
    /// <summary>
    /// Tool used by the next pointer gesture. Any tool but Select makes PointerDown start a create
    /// gesture.
    /// </summary>
    [ObservableProperty] private TemplateTool activeTool = TemplateTool.Select;
    [ObservableProperty] private bool snapToGrid = true;
    [ObservableProperty] private double gridMillimetres = 5;
    /// <summary>
    /// Defaults for new text. ApplyGesture uses "Text" when this is blank and never goes below 0.5
    /// mm for the height.
    /// </summary>
    [ObservableProperty] private string newText = "{OWNER}";
    [ObservableProperty] private double newTextHeight = 3.5;
    /// <summary>
    /// Table size for the Table tool; AddTable clamps it to 1–50 rows and 1–20 columns.
    /// </summary>
    [ObservableProperty] private int tableRows = 4;
    [ObservableProperty] private int tableColumns = 2;

    /// <summary>Primary selection: the one whose size/position the inspector reports.</summary>
    public int SelectedEntity { get; private set; } = -1;

    /// <summary>
    /// One row per adjacent pair of heading lines, rebuilt by RebuildPairs. Editing a row's gap
    /// applies it through SetSpacing.
    /// </summary>
    public ObservableCollection<SpacingPairRow> SpacingPairs { get; } = [];

    /// <summary>
    /// Named sizes only. The zero custom sizes make ConvertPaper return without change for Custom
    /// or an unknown name.
    /// </summary>
    public void ChangePaper(string paper, bool landscape) =>
        ConvertPaper(paper, landscape, 0, 0);

    /// <summary>
    /// Every region row goes through here, so its edits reach Changed. Code that clears Regions
    /// unsubscribes the old rows first.
    /// </summary>
    private void Add(TemplateRegionRow row)
    {
        row.PropertyChanged += OnRowChanged;
        Regions.Add(row);
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Changed();

    /// <summary>
    /// Rebuilds Preview from the current state and raises Preview and Problem. It leaves selection
    /// and text rows alone; EntitiesChanged covers those.
    /// </summary>
    private void Changed()
    {
        if (Regions is null || Texts is null) return;
        Preview = Build();
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(Problem));
    }

    partial void OnNorthArrowStyleChanged(string value) => Changed();

    partial void OnMaskFixedRegionsChanged(bool value) => Changed();

    partial void OnDrawBehindFixedRegionsChanged(bool value) => Changed();

    partial void OnNameChanged(string value) => Changed();

    partial void OnDrawHeadingChanged(bool value) => Changed();

    partial void OnUsePlanInkChanged(bool value) => Changed();

    /// <summary>
    /// Only the box and the handles depend on the selected region, so nothing is rebuilt.
    /// </summary>
    partial void OnSelectedRegionChanged(TemplateRegionRow? value) => NotifyViewport();

    /// <summary>
    /// Entering viewport editing clears the entity selection and selects the first drawing area, so
    /// its handles show. Leaving keeps the region selected, but the handles go back to the primary
    /// entity.
    /// </summary>
    partial void OnEditViewportChanged(bool value)
    {
        if (value)
        {
            Select(-1);
            SelectedRegion = Regions.FirstOrDefault(r => r.Kind == TemplateRegionKind.DrawingArea);
        }
        NotifyViewport();
    }

    // ——— Selection ————————————————————————————————————————————————

    private readonly List<int> selection = [];
    /// <summary>
    /// Undo and redo hold whole snapshots, and a new checkpoint empties redo.
    /// </summary>
    private readonly Stack<Snapshot> undo = new();
    private readonly Stack<Snapshot> redo = new();

    /// <summary>Every selected object, the primary one first.</summary>
    public IReadOnlyList<int> Selection => selection;

    /// <summary>Bounds of every selected object, for drawing handles round each one.
    /// Handles belong to a single object, so a multi-selection shows bounds only.</summary>
    public IReadOnlyList<Rect> SelectionBoxes => selection
        .Where(i => i < Entities.Count).Select(i => Box(Entities[i])).OfType<Rect>().ToList();

    /// <summary>
    /// Rubber-band rectangle in paper ratios during a marquee or create drag; null otherwise.
    /// </summary>
    public Rect? Marquee { get; private set; }
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    /// <summary>Snap guide lines found by the current move, in paper ratios.</summary>
    public IReadOnlyList<Rect> Guides { get; private set; } = Array.Empty<Rect>();

    /// <summary>
    /// Regions are taken from Build, so they are stored as paper fractions, and Restore scales them
    /// by the snapshot's own paper size.
    /// </summary>
    private Snapshot Take() => new([.. Entities], [.. Build().Regions], paperName, paperWidth, paperHeight);

    /// <summary>One checkpoint per gesture, taken when it begins. A drag is hundreds of
    /// points and must undo as one action.</summary>
    public void Checkpoint()
    {
        // Saves the state before the change that follows. Redo history is dropped because it
        // branched from a different past.
        undo.Push(Take());
        redo.Clear();
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    public void Undo()
    {
        if (undo.Count == 0) return;
        // The current state goes onto the redo stack first, so a redo after this undo returns
        // exactly here.
        redo.Push(Take());
        Restore(undo.Pop());
    }

    public void Redo()
    {
        if (redo.Count == 0) return;
        // As in Undo, the current state is saved on the other stack before the popped one is
        // restored.
        undo.Push(Take());
        Restore(redo.Pop());
    }

    private void Restore(Snapshot s)
    {
        // The contents are replaced in place, because the list object itself is what Entities
        // hands out.
        Entities.Clear();
        Entities.AddRange(s.Entities);
        (paperName, paperWidth, paperHeight) = (s.Paper, s.Width, s.Height);
        // The selected region is found again by its place, since the rows are made anew.
        int regionIndex = SelectedRegion is null ? -1 : Regions.IndexOf(SelectedRegion);
        // Old rows are unsubscribed before clearing, so they no longer trigger Changed.
        foreach (TemplateRegionRow region in Regions) region.PropertyChanged -= OnRowChanged;
        Regions.Clear();
        // Fractions become millimetres with the snapshot's paper, rounded to 0.1 mm as in the
        // constructor.
        foreach (TemplateRegion r in s.Regions)
            Add(new TemplateRegionRow
            {
                Kind = r.Kind, Name = r.Name, Anchor = r.Anchor,
                X = Math.Round(r.X * s.Width, 1), Y = Math.Round(r.Y * s.Height, 1),
                Width = Math.Round(r.Width * s.Width, 1), Height = Math.Round(r.Height * s.Height, 1),
            });
        // If the restored list is too short for the old position, no region stays selected.
        SelectedRegion = regionIndex >= 0 && regionIndex < Regions.Count ? Regions[regionIndex] : null;
        // Entity indices past the end of the restored list are dropped, and the first remaining
        // one becomes primary.
        selection.RemoveAll(i => i >= Entities.Count);
        SelectedEntity = selection.Count > 0 ? selection[0] : -1;
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        EntitiesChanged();
    }

    /// <summary>The topmost visible object under a point, preferring the smallest so a
    /// thin line inside a large frame is selectable at all. A large frame is hit on
    /// its outline only, within a small tolerance.</summary>
    public int ObjectAt(double x, double y)
    {
        // The search runs from the last entity, which is drawn on top, down to the first.
        int best = -1;
        double bestArea = double.MaxValue;
        for (int i = Entities.Count - 1; i >= 0; i--)
        {
            if (Entities[i].Hidden) continue;
            Rect? box = Box(Entities[i]);
            if (box is null) continue;
            // A 1.5 mm margin round the box makes thin lines hittable. A line with zero height
            // still gets a target 3 mm tall.
            Rect r = box.Value, zone = Inflate(r, SnapMillimetres);
            bool sized = Entities[i].Kind is TemplateEntityKind.Line or TemplateEntityKind.Rectangle or TemplateEntityKind.Polyline;
            if (!zone.Contains(new Point(x, y))) continue;
            // Lines, rectangles and polylines larger than 20 mm on both sides ignore points more
            // than 1.5 mm inside their outline, so a click inside a frame reaches what lies within
            // it.
            if (sized && r.Width * PaperWidth > 20 && r.Height * PaperHeight > 20
                && Inflate(r, -1.5).Contains(new Point(x, y))) continue;
            // Area is floored at 1e-9 so that flat boxes still compare. The strict less-than keeps
            // the upper object among equal areas.
            double a = Math.Max(1e-9, r.Width * r.Height);
            if (a < bestArea) { bestArea = a; best = i; }
        }
        // Returns -1 when nothing is under the point.
        return best;
    }

    /// <summary>A grouped object is selected whole - clicking one part of a signature
    /// block selects the whole block.</summary>
    public void Select(int index, bool additive = false)
    {
        // Without additive the selection starts empty, so Select(-1) simply clears it.
        if (!additive) selection.Clear();
        if (index >= 0 && index < Entities.Count)
        {
            string? group = Entities[index].Group;
            // All entities with the same group string are members, and an ungrouped entity is its
            // only member. Clicking the signature line of a block made by AddSignatureBlock
            // selects all seven entities of that block.
            List<int> members = group is null ? [index] : Enumerable.Range(0, Entities.Count)
                .Where(i => Entities[i].Group == group).ToList();
            // A shift-click on an already-selected member removes the whole object.
            if (additive && selection.Contains(index)) selection.RemoveAll(members.Contains);
            else
            {
                // The clicked index moves to the front to become primary, and the other members
                // follow without duplicates.
                selection.Remove(index);
                selection.Insert(0, index);
                selection.AddRange(members.Where(m => !selection.Contains(m)));
            }
        }
        // SelectedEntity follows the head of the list, or is -1 when the list is empty.
        SelectedEntity = selection.Count > 0 ? selection[0] : -1;
        SelectionChanged();
    }

    // ——— Direct manipulation: one gesture is one undoable step ———————

    /// <summary>Mouse-down. <paramref name="x"/>/<paramref name="y"/> are paper ratios.</summary>
    public void PointerDown(double x, double y, bool additive)
    {
        Point start = new(x, y);
        // Other tools record only the start point; PointerUp later passes start and end to
        // ApplyGesture.
        if (ActiveTool is not TemplateTool.Select)
        {
            gesture = new("create", -1, start, [.. Entities], [], Rect.Empty);
            return;
        }
        // Resize handles belong to the primary selection only. A handle on a locked object falls
        // through to selecting and moving.
        Rect? selected = SelectedEntity >= 0 ? Box(Entities[SelectedEntity]) : null;
        int handle = selected is { } box ? HandleAt(box, start) : -1;
        if (handle >= 0 && !Entities[SelectedEntity].Locked)
        {
            // Before is a shallow copy of the list. Edits replace entities with new records rather
            // than changing them, so the copy keeps the pointer-down state.
            gesture = new("resize", handle, start, [.. Entities], [SelectedEntity], selected!.Value);
            return;
        }
        int index = ObjectAt(x, y);
        // Empty space starts a marquee. Without additive the selection is cleared first, so the
        // marquee adds to an empty list.
        if (index < 0)
        {
            if (!additive) Select(-1);
            gesture = new("marquee", -1, start, [.. Entities], [], Rect.Empty);
            return;
        }
        // Pressing on an object that is already selected keeps the whole selection, so it moves
        // together; additive toggles the object instead.
        if (!selection.Contains(index) || additive) Select(index, additive);
        // Locked members stay put. StartBox is the union of the moving boxes, and it is what
        // SnapMove measures against.
        List<int> moving = selection.Where(i => !Entities[i].Locked).ToList();
        gesture = new("move", -1, start, [.. Entities], moving, Union(moving.Select(i => Box(Entities[i])).OfType<Rect>()));
    }

    /// <summary>Mouse-move, in paper ratios. The gesture always rebuilds from the
    /// pointer-down snapshot, so the cost is one transform, not a cumulative drift.</summary>
    public void PointerMove(double x, double y)
    {
        if (gesture is not { } g) return;
        Point to = new(x, y);
        switch (g.Kind)
        {
            case "marquee":
                Marquee = new Rect(g.Start, to);
                OnPropertyChanged(nameof(Marquee));
                break;
            // A move whose selection is all locked has nothing to do.
            case "move" when g.Moving.Count > 0:
                // Deltas are in millimetres from the pointer-down point; for example, 0.05 across
                // a 420 mm sheet is 21 mm.
                double dxMm = (to.X - g.Start.X) * PaperWidth, dyMm = (to.Y - g.Start.Y) * PaperHeight;
                (dxMm, dyMm) = SnapMove(g.StartBox, dxMm, dyMm, g.Moving);
                // The snapshot is restored first, so each frame applies the full delta to the
                // original points rather than to the previous frame's result.
                Replace(g.Before);
                foreach (int i in g.Moving) Entities[i] = Moved(g.Before[i], dxMm, dyMm);
                EntitiesChanged();
                break;
            case "resize":
                // The box is rebuilt from the handle and the pointer. Moving[0] is the primary
                // index set in PointerDown.
                Rect resized = Resized(g.StartBox, g.Handle, to);
                Replace(g.Before);
                Entities[g.Moving[0]] = Fitted(g.Before[g.Moving[0]], g.StartBox, resized);
                EntitiesChanged();
                break;
            case "create":
                Marquee = new Rect(g.Start, to);
                OnPropertyChanged(nameof(Marquee));
                break;
        }
    }

    /// <summary>Mouse-up commits the gesture: a marquee adds what it touches to the
    /// selection, a move or resize becomes one undo step, and a creating drag is
    /// applied with the active tool.</summary>
    public void PointerUp(double x, double y)
    {
        if (gesture is not { } g) return;
        // The gesture, the guides and the marquee are cleared first, whatever kind of gesture
        // ended.
        gesture = null;
        Guides = Array.Empty<Rect>();
        Marquee = null;
        OnPropertyChanged(nameof(Guides));
        OnPropertyChanged(nameof(Marquee));
        switch (g.Kind)
        {
            case "marquee":
                Rect area = new(g.Start, new Point(x, y));
                // A drag of 1 mm or less on both axes counts as a click on empty space and adds
                // nothing.
                if (area.Width * PaperWidth > 1 || area.Height * PaperHeight > 1)
                {
                    // Every visible entity whose box touches the marquee is appended; it need not
                    // lie wholly inside.
                    foreach (int i in Enumerable.Range(0, Entities.Count).Where(i =>
                    {
                        if (Entities[i].Hidden) return false;
                        Rect? b = Box(Entities[i]);
                        return b is { } r && area.IntersectsWith(r);
                    }))
                        if (!selection.Contains(i)) selection.Add(i);
                    SelectedEntity = selection.Count > 0 ? selection[0] : -1;
                    SelectionChanged();
                }
                break;
            case "move" or "resize":
                // Record a single checkpoint for the whole gesture if anything changed.
                bool changed = !Entities.SequenceEqual(g.Before);
                if (changed)
                {
                    // Undo restores the pointer-down copy. The regions are taken as they are now,
                    // since an entity gesture does not change them.
                    undo.Push(new(g.Before, [.. Build().Regions], paperName, paperWidth, paperHeight));
                    redo.Clear();
                    OnPropertyChanged(nameof(CanUndo));
                    OnPropertyChanged(nameof(CanRedo));
                }
                break;
            case "create":
                // Start and end are in ratios, as ApplyGesture expects.
                ApplyGesture(g.Start.X, g.Start.Y, x, y);
                break;
        }
    }

    /// <summary>
    /// Replaces the contents but keeps the same list instance that Entities hands out.
    /// </summary>
    private void Replace(List<TemplateEntity> list)
    {
        Entities.Clear();
        Entities.AddRange(list);
    }

    /// <summary>Snap a moving object against every object it is not carrying, to the
    /// page margins and to the page centre, or else to the grid. Returns the adjusted
    /// delta and fills <see cref="Guides"/>.</summary>
    private (double dx, double dy) SnapMove(Rect start, double dx, double dy, List<int> moving)
    {
        List<Rect> guides = [];
        if (SnapToObjects)
        {
            // Candidate vertical lines in millimetres: the page edges, the margins and the centre,
            // then the left, centre and right of every visible object that is not moving.
            double[] xs = [0, Margin, PaperWidth / 2, PaperWidth - Margin, PaperWidth,
                .. Enumerable.Range(0, Entities.Count).Where(i => !moving.Contains(i) && !Entities[i].Hidden)
                    .Select(i => Box(Entities[i])).OfType<Rect>()
                    .SelectMany(b => new[] { b.X * PaperWidth, (b.X + b.Width / 2) * PaperWidth, b.Right * PaperWidth })];
            double[] ys = [0, Margin, PaperHeight / 2, PaperHeight - Margin, PaperHeight,
                .. Enumerable.Range(0, Entities.Count).Where(i => !moving.Contains(i) && !Entities[i].Hidden)
                    .Select(i => Box(Entities[i])).OfType<Rect>()
                    .SelectMany(b => new[] { b.Y * PaperHeight, (b.Y + b.Height / 2) * PaperHeight, b.Bottom * PaperHeight })];

            // Edges and centre of the moving box after the proposed delta, in millimetres.
            double left = start.X * PaperWidth + dx, right = start.Right * PaperWidth + dx;
            double cx = (left + right) / 2, top = start.Y * PaperHeight + dy, bottom = start.Bottom * PaperHeight + dy;
            double cy = (top + bottom) / 2;
            (double delta, double line)? bx = xs.SelectMany(g => new[] { (g - left, g), (g - cx, g), (g - right, g) })
                .Where(t => Math.Abs(t.Item1) <= SnapMillimetres)
                .OrderBy(t => Math.Abs(t.Item1)).Select(t => ((double, double)?)t).FirstOrDefault();
            (double delta, double line)? by = ys.SelectMany(g => new[] { (g - top, g), (g - cy, g), (g - bottom, g) })
                .Where(t => Math.Abs(t.Item1) <= SnapMillimetres)
                .OrderBy(t => Math.Abs(t.Item1)).Select(t => ((double, double)?)t).FirstOrDefault();
            // The closest edge-to-line offset within 1.5 mm wins and is added to the delta. A left
            // edge at 11.2 mm near the 10 mm margin gets −1.2 mm. The guide is a zero-width,
            // full-height line in ratios.
            if (bx is { } vx) { dx += vx.delta; guides.Add(new Rect(vx.line / PaperWidth, 0, 0, 1)); }
            if (by is { } vy) { dy += vy.delta; guides.Add(new Rect(0, vy.line / PaperHeight, 1, 0)); }
        }
        else if (SnapToGrid && GridMillimetres > 0)
        {
            // The moved box's top-left corner goes to the nearest grid point. With a 5 mm grid, a
            // left edge at 23.4 mm gets +1.6 mm and lands on 25.
            double grid = GridMillimetres;
            double left = start.X * PaperWidth + dx, top = start.Y * PaperHeight + dy;
            dx += Math.Round(left / grid) * grid - left;
            dy += Math.Round(top / grid) * grid - top;
        }
        // Guides are replaced on each call, so they clear when nothing is near.
        Guides = guides;
        OnPropertyChanged(nameof(Guides));
        return (dx, dy);
    }

    private TemplateEntity Moved(TemplateEntity e, double dxMm, double dyMm)
    {
        // Millimetre deltas become ratios of each axis, and every point shifts by the same amount.
        double dx = dxMm / PaperWidth, dy = dyMm / PaperHeight;
        return e with
        {
            Points = [.. e.Points.Select(p => new[] { p[0] + dx, p[1] + dy })],
        };
    }

    /// <summary>Which handle, within 2.2 mm, a point lands on; -1 for none.</summary>
    private int HandleAt(Rect box, Point at)
    {
        // 2.2 mm on each axis, in ratios. Corners are checked before edge midpoints, so on a small
        // box the corner wins.
        double tx = 2.2 / PaperWidth, ty = 2.2 / PaperHeight;
        Point[] handles = Handles(box);
        for (int i = 0; i < handles.Length; i++)
            if (Math.Abs(at.X - handles[i].X) <= tx && Math.Abs(at.Y - handles[i].Y) <= ty) return i;
        return -1;
    }

    /// <summary>Handle centres: four corners, then four edge midpoints - of the drawing
    /// area while it is being edited, else of the primary selection.</summary>
    public IReadOnlyList<Point> SelectionHandles
    {
        get
        {
            if (EditViewport && ViewportBox is Rect c) return Handles(c);
            return PrimaryHandles();
        }
    }

    public IReadOnlyList<Point> PrimaryHandles()
    {
        // Empty when there is no valid primary entity or it has no points.
        if (SelectedEntity < 0 || SelectedEntity >= Entities.Count || Box(Entities[SelectedEntity]) is not { } b)
            return Array.Empty<Point>();
        return Handles(b);
    }

    /// <summary>
    /// The index order is fixed: 0–3 are the corners clockwise from the top-left, and 4–7 are the
    /// midpoints of the top, right, bottom and left edges. Resized depends on this order.
    /// </summary>
    private static Point[] Handles(Rect b) =>
    [
        new(b.Left, b.Top), new(b.Right, b.Top), new(b.Right, b.Bottom), new(b.Left, b.Bottom),
        new(b.Left + b.Width / 2, b.Top), new(b.Right, b.Top + b.Height / 2),
        new(b.Left + b.Width / 2, b.Bottom), new(b.Left, b.Top + b.Height / 2),
    ];

    private static Rect Resized(Rect b, int handle, Point to)
    {
        double left = b.Left, top = b.Top, right = b.Right, bottom = b.Bottom;
        // Each corner handle moves its two edges; each midpoint handle moves one edge.
        switch (handle)
        {
            case 0: left = to.X; top = to.Y; break;
            case 1: right = to.X; top = to.Y; break;
            case 2: right = to.X; bottom = to.Y; break;
            case 3: left = to.X; bottom = to.Y; break;
            case 4: top = to.Y; break;
            case 5: right = to.X; break;
            case 6: bottom = to.Y; break;
            case 7: left = to.X; break;
        }
        // Min and max reorder the edges, so dragging a handle past the opposite side flips the box
        // instead of giving it a negative size. A left edge dragged from 0.2 to 0.5 past a right
        // edge at 0.4 gives a box from 0.4 to 0.5.
        return new Rect(new Point(Math.Min(left, right), Math.Min(top, bottom)),
            new Point(Math.Max(left, right), Math.Max(top, bottom)));
    }

    /// <summary>Refit an object to a drawn box. Text scales its height with the box's
    /// height; any other object scales its points onto the new box.</summary>
    private TemplateEntity Fitted(TemplateEntity e, Rect @from, Rect to)
    {
        // Text has no free width, so only the height factor counts. The anchor keeps its
        // horizontal offset from the box's left, and its height above the bottom is scaled.
        if (e.Kind == TemplateEntityKind.Text)
        {
            // A zero-height source box gives a factor of 1 instead of dividing by zero, and the
            // new height is held between 0.8 and 60 mm.
            double h = from.Height > 1e-9 ? to.Height / from.Height : 1;
            return e with
            {
                TextHeightMillimetres = Math.Clamp(e.TextHeightMillimetres * h, .8, 60),
                Points = [new[]
                {
                    to.X + (e.Points[0][0] - from.X),
                    to.Bottom - (from.Bottom - e.Points[0][1]) * h,
                }],
            };
        }
        // Each point keeps its relative place: new x = to.X + (old x − from.X) × sx. Stretching
        // 0.2–0.4 to 0.2–0.6 gives sx = 2, so a point at 0.3 moves to 0.4.
        double sx = from.Width > 1e-9 ? to.Width / from.Width : 1;
        double sy = from.Height > 1e-9 ? to.Height / from.Height : 1;
        // The radius is multiplied by the smaller of the two scale factors.
        return e with
        {
            Points = [.. e.Points.Select(p => new[]
                { to.X + (p[0] - from.X) * sx, to.Y + (p[1] - from.Y) * sy })],
            RadiusMillimetres = e.RadiusMillimetres * Math.Min(sx * PaperWidth / PaperWidth, sy),
        };
    }

    /// <summary>Union of all boxes.</summary>
    private static Rect Union(IEnumerable<Rect> boxes)
    {
        List<Rect> rs = boxes.ToList();
        // An empty input gives Rect.Empty.
        if (rs.Count == 0) return Rect.Empty;
        Rect r = rs[0];
        // Rect is a struct, so Union changes the local copy r.
        foreach (Rect x in rs.Skip(1)) r.Union(x);
        return r;
    }

    /// <summary>Align the selection. Single selection aligns to the page margins -
    /// so a signature block can be brought to the right edge; two or more align to
    /// their combined bounds.</summary>
    public void Align(int? horizontal, int? vertical)
    {
        // Locked entities are left out. Box(...).Value assumes every remaining entity has points.
        List<int> indices = selection.Where(i => !Entities[i].Locked).ToList();
        // If nothing unlocked is selected, nothing changes and no checkpoint is taken.
        if (indices.Count == 0) return;
        Checkpoint();
        // Two or more entities align to their combined box. A single one aligns to the page inside
        // the 10 mm margins, which on 420 mm width runs from 10 to 410 mm.
        Rect target = indices.Count >= 2
            ? Union(indices.Select(i => Box(Entities[i]).Value))
            : new Rect(Margin / PaperWidth, Margin / PaperHeight,
                1 - 2 * Margin / PaperWidth, 1 - 2 * Margin / PaperHeight);
        // Group members share one delta, so a block keeps its shape. An ungrouped entity gets its
        // own key, "#" plus its index.
        foreach (IGrouping<string, int> group in indices.GroupBy(i => Entities[i].Group ?? $"#{i}"))
        {
            Rect box = Union(group.Select(i => Box(Entities[i]).Value));
            // Negative means left or top, zero means centre and positive means right or bottom;
            // null leaves that axis alone.
            double dx = horizontal switch { < 0 => target.Left - box.Left, 0 => target.Left + target.Width / 2 - (box.Left + box.Width / 2), > 0 => target.Right - box.Right, _ => 0 };
            double dy = vertical switch { < 0 => target.Top - box.Top, 0 => target.Top + target.Height / 2 - (box.Top + box.Height / 2), > 0 => target.Bottom - box.Bottom, _ => 0 };
            foreach (int i in group) Entities[i] = Moved(Entities[i], dx * PaperWidth, dy * PaperHeight);
        }
        EntitiesChanged();
    }

    public void Distribute(bool across)
    {
        // Each group or lone entity is one item with its combined box; locked entities are left
        // out.
        List<(List<int> members, Rect box)> groups = selection.Where(i => !Entities[i].Locked)
            .GroupBy(i => Entities[i].Group ?? $"#{i}")
            .Select(g => (g.ToList(), Union(g.Select(i => Box(Entities[i]).Value))))
            .ToList();
        // At least three items are needed, since with two there is nothing between them to space.
        if (groups.Count < 3) return;
        Checkpoint();
        // Items are ordered by their leading edge, and the first and last keep their places.
        groups.Sort((a, b) => across ? a.box.Left.CompareTo(b.box.Left) : a.box.Top.CompareTo(b.box.Top));
        double start = across ? groups[0].box.Left : groups[0].box.Top;
        double end = across ? groups[^1].box.Right : groups[^1].box.Bottom;
        double total = groups.Sum(g => across ? g.box.Width : g.box.Height);
        // The gaps share out the span minus the items' own sizes. Widths 10, 20 and 10 spanning 0
        // to 100 give a gap of 30, which places the items at 0, 40 and 90.
        double gap = (end - start - total) / (groups.Count - 1);
        double cursor = start;
        foreach ((List<int> members, Rect box) in groups)
        {
            double d = cursor - (across ? box.Left : box.Top);
            // Only the chosen axis moves.
            foreach (int i in members) Entities[i] = Moved(Entities[i], across ? d * PaperWidth : 0, across ? 0 : d * PaperHeight);
            cursor += (across ? box.Width : box.Height) + gap;
        }
        EntitiesChanged();
    }

    public void DuplicateSelection()
    {
        if (selection.Count == 0) return;
        Checkpoint();
        // Offset the copy, and give its group a fresh id so it moves on its own.
        Dictionary<string, string> groups = [];
        List<int> copies = [];
        // Ascending order keeps the copies stacked in the same order as the originals.
        foreach (int i in selection.OrderBy(i => i).ToList())
        {
            TemplateEntity e = Entities[i];
            string? group = e.Group is null ? null
                : groups.TryGetValue(e.Group, out string? g) ? g : groups[e.Group] = e.Group + "-" + Guid.NewGuid().ToString("N")[..6];
            // Copies land 5 mm right and 5 mm down and are unlocked. A non-empty Id gets "-copy"
            // appended.
            Entities.Add(Moved(e, 5, 5) with { Locked = false, Group = group,
                Id = e.Id.Length > 0 ? e.Id + "-copy" : string.Empty });
            copies.Add(Entities.Count - 1);
        }
        // The copies replace the selection, and the lowest-indexed copy becomes primary.
        selection.Clear();
        selection.AddRange(copies);
        SelectedEntity = copies[0];
        EntitiesChanged();
    }

    public void DeleteSelection()
    {
        // Indices are removed from highest to lowest, so each RemoveAt leaves the lower indices
        // still to be removed valid. Locked entities are kept.
        List<int> indices = selection.Where(i => i < Entities.Count && !Entities[i].Locked)
            .OrderByDescending(i => i).ToList();
        if (indices.Count == 0) return;
        Checkpoint();
        foreach (int i in indices) Entities.RemoveAt(i);
        selection.Clear();
        SelectedEntity = -1;
        EntitiesChanged();
    }

    public void Nudge(double dx, double dy)
    {
        // The deltas are millimetres, as Moved expects, and locked objects stay where they are.
        List<int> moving = selection.Where(i => !Entities[i].Locked).ToList();
        if (moving.Count == 0) return;
        Checkpoint();
        foreach (int i in moving) Entities[i] = Moved(Entities[i], dx, dy);
        EntitiesChanged();
    }

    public void AddBox(TemplateEntityKind kind, Rect box, string? imageBase64 = null)
    {
        Checkpoint();
        // The box is stored as two corner points in ratios. The Id is the kind in lower case plus
        // six hex digits.
        Entities.Add(new()
        {
            Id = kind.ToString().ToLowerInvariant() + Guid.NewGuid().ToString("N")[..6],
            Kind = kind,
            Points = [new[] { box.Left, box.Top }, new[] { box.Right, box.Bottom }],
            LineWeightMillimetres = .25,
            Image = imageBase64,
            Layer = "TEMPLATE",
        });
        Select(Entities.Count - 1);
        EntitiesChanged();
    }

    public void SetSelectedImage(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Only a Logo takes an image. It is stored Base64-encoded through Edit, so setting it is
        // one undo step.
        if (Primary?.Kind == TemplateEntityKind.Logo)
            Edit(e => e with { Image = Convert.ToBase64String(image) });
    }

    /// <summary>Add a grouped signature block near the bottom-right margin: a heading,
    /// a signature line and the surveyor's details, and select it.</summary>
    public void AddSignatureBlock()
    {
        Checkpoint();
        // The group id is "signature-" plus the first six hex digits of a GUID, 16 characters in
        // all.
        string group = $"signature-{Guid.NewGuid():N}"[..16];
        double w = PaperWidth, h = PaperHeight;
        // The block is centred 40 mm in from the right margin, and its top is 48 mm above the
        // bottom margin. On 420 × 297 mm that gives cx = 370 and baseline = 239, so the lowest
        // line sits at 286.
        double cx = w - Margin - 40, baseline = h - Margin - 48;
        // Static local functions cannot capture locals, so the paper size, centre and group are
        // passed in a tuple by reference.
        static double[] ToRatio(double x, double y, ref (double w, double h, double cx, string group) ctx) =>
            new[] { x / ctx.w, y / ctx.h };
        static TemplateEntity Text(double y, string text, double height, bool bold,
            ref (double w, double h, double cx, string group) ctx) => new()
            {
                Kind = TemplateEntityKind.Text,
                Points = [ToRatio(ctx.cx, y, ref ctx)], Text = text, TextHeightMillimetres = height,
                Alignment = "Centre", Bold = bold, Group = ctx.group,
                AnchorX = HorizontalAnchor.Centre, AnchorY = VerticalAnchor.Middle, Layer = "TEMPLATE",
            };
        var ctx = (w, h, cx, group);
        Entities.Add(Text(baseline + 5, "SURVEYOR", 3.2, true, ref ctx));
        // The signature line runs 30 mm to either side of the centre.
        Entities.Add(new()
        {
            Kind = TemplateEntityKind.Line, LineWeightMillimetres = .3, Group = group,
            Points = [ToRatio(cx - 30, baseline + 18, ref ctx), ToRatio(cx + 30, baseline + 18, ref ctx)],
            AnchorX = HorizontalAnchor.Centre, AnchorY = VerticalAnchor.Middle, Layer = "TEMPLATE",
        });
        Entities.Add(Text(baseline + 22, "SIGNATURE", 2.4, false, ref ctx));
        Entities.Add(Text(baseline + 29, "{SURVEYOR}", 3.6, true, ref ctx));
        Entities.Add(Text(baseline + 35, "REG. NO.: {REGISTRATION}", 2.8, false, ref ctx));
        Entities.Add(Text(baseline + 41, "{FIRM}", 2.8, false, ref ctx));
        Entities.Add(Text(baseline + 47, "DATE: {DATE}", 2.8, false, ref ctx));

        // Selecting the last entity selects the whole block through its group.
        Select(Entities.Count - 1);
        EntitiesChanged();
    }

    public void ApplyDefaultLayout()
    {
        Checkpoint();
        // The default layout is built for the current paper and orientation. A paper name that
        // PaperSize does not know gets a custom size from the current short and long sides.
        SheetTemplate defaultLayout = TemplateLayout.NigerianDefault(
            Name, PaperSize.FromName(paperName)
             ?? PaperSize.Custom(paperName, Math.Min(PaperWidth, PaperHeight), Math.Max(PaperWidth, PaperHeight), LengthUnit.Millimetre),
            PaperWidth > PaperHeight);
        Replace(defaultLayout.Entities.ToList());
        // The old region rows are unsubscribed, then replaced by the default layout's regions
        // converted to millimetres.
        foreach (TemplateRegionRow region in Regions) region.PropertyChanged -= OnRowChanged;
        Regions.Clear();
        foreach (TemplateRegion r in defaultLayout.Regions)
            Add(new TemplateRegionRow
            { Kind = r.Kind, Name = r.Name, Anchor = r.Anchor,
              X = Math.Round(r.X * PaperWidth, 1), Y = Math.Round(r.Y * PaperHeight, 1),
              Width = Math.Round(r.Width * PaperWidth, 1), Height = Math.Round(r.Height * PaperHeight, 1) });
        // The heading is switched off, and its change hook also rebuilds Preview.
        DrawHeading = false;
        Select(-1);
        EntitiesChanged();
    }

    public void ConvertPaper(string paper, bool landscape, double customWidth = 0, double customHeight = 0)
    {
        PaperSize? named = PaperSize.FromName(paper);
        double width, height; string name;
        // A named size other than Custom sets width and height by orientation. Otherwise both
        // custom sizes must be finite and at least 50 mm, or nothing happens.
        if (named is not null && named.Name != "Custom")
        {
            double w = landscape ? named.LongSideMillimetres : named.ShortSideMillimetres;
            double h = landscape ? named.ShortSideMillimetres : named.LongSideMillimetres;
            name = named.Name; width = w; height = h;
        }
        else if (double.IsFinite(customWidth) && double.IsFinite(customHeight)
            && customWidth >= 50 && customHeight >= 50)
        {
            width = customWidth; height = customHeight; name = "Custom";
        }
        else return;
        Checkpoint();
        // Build still uses the old paper here. The layout library makes the converted template,
        // whose regions are then read in the new size's millimetres.
        SheetTemplate converted = TemplateLayout.ConvertTo(Build(), name, width, height);
        Replace(converted.Entities.ToList());
        foreach (TemplateRegionRow region in Regions) region.PropertyChanged -= OnRowChanged;
        Regions.Clear();
        foreach (TemplateRegion r in converted.Regions)
            Add(new TemplateRegionRow
            { Kind = r.Kind, Name = r.Name, Anchor = r.Anchor,
              X = Math.Round(r.X * width, 1), Y = Math.Round(r.Y * height, 1),
              Width = Math.Round(r.Width * width, 1), Height = Math.Round(r.Height * height, 1) });
        // The paper fields change last, after the regions have been rebuilt with the new width and
        // height.
        paperName = name; paperWidth = width; paperHeight = height;
        OnPropertyChanged(nameof(Summary));
        EntitiesChanged();
    }

    // ——— Properties of the primary selection ———————————————————————

    private TemplateEntity? Primary => SelectedEntity >= 0 && SelectedEntity < Entities.Count
        ? Entities[SelectedEntity] : null;

    /// <summary>
    /// Inspector setters go through here. With no primary entity, or a locked one, nothing happens;
    /// otherwise there is one checkpoint and one replaced entity.
    /// </summary>
    private void Edit(Func<TemplateEntity, TemplateEntity> change)
    {
        TemplateEntity? e = Primary;
        if (e is null || e.Locked) return;
        Checkpoint();
        Entities[SelectedEntity] = change(e);
        EntitiesChanged();
    }

    /// <summary>Numeric position and size, in millimetres, measured from the paper's
    /// corner so a surveyor's measurement goes straight in.</summary>
    public double SelectedX
    {
        // The position is the box's left edge in millimetres, so for centred or right-aligned text
        // it is not the anchor point. Setting it moves by the difference: a box at 40 mm set to 55
        // moves 15 mm.
        get => Primary is { } e && Box(e) is { } b ? Math.Round(b.X * PaperWidth, 2) : 0;
        set
        {
            if (Primary is { } e && Box(e) is { } b && double.IsFinite(value))
                Edit(x => Moved(x, value - b.X * PaperWidth, 0));
        }
    }

    public double SelectedY
    {
        get => Primary is { } e && Box(e) is { } b ? Math.Round(b.Y * PaperHeight, 2) : 0;
        set
        {
            if (Primary is { } e && Box(e) is { } b && double.IsFinite(value))
                Edit(x => Moved(x, 0, value - b.Y * PaperHeight));
        }
    }

    public double SelectedWidth
    {
        get => Primary is { } e && Box(e) is { } b ? Math.Round(b.Width * PaperWidth, 2) : 0;
        set
        {
            // Text is excluded because its width is derived from its characters and height, and
            // widths of 0.1 mm or less are ignored. The box keeps its left and top edges while
            // Fitted rescales the points.
            if (Primary is { } e && Box(e) is { } b && double.IsFinite(value) && value > .1
                && e.Kind != TemplateEntityKind.Text)
                Edit(x => Fitted(x, b, new Rect(b.X, b.Y, value / PaperWidth, b.Height)));
        }
    }

    public double SelectedHeight
    {
        get => Primary is { } e && Box(e) is { } b ? Math.Round(b.Height * PaperHeight, 2) : 0;
        set
        {
            // The same rules as width apply: text is excluded, and the top-left corner stays
            // fixed.
            if (Primary is { } e && Box(e) is { } b && double.IsFinite(value) && value > .1
                && e.Kind != TemplateEntityKind.Text)
                Edit(x => Fitted(x, b, new Rect(b.X, b.Y, b.Width, value / PaperHeight)));
        }
    }

    public HorizontalAnchor SelectedAnchorX
    {
        get => Primary?.AnchorX ?? HorizontalAnchor.Left;
        // The anchor and style setters accept any unlocked primary entity, whatever its kind.
        set => Edit(e => e with { AnchorX = value });
    }

    public VerticalAnchor SelectedAnchorY
    {
        get => Primary?.AnchorY ?? VerticalAnchor.Top;
        set => Edit(e => e with { AnchorY = value });
    }

    public double SelectedTextHeight
    {
        get => Primary?.TextHeightMillimetres ?? 0;
        set
        {
            // Heights below 0.5 mm are ignored, and only text takes a height.
            if (!double.IsFinite(value) || value < .5) return;
            if (Primary?.Kind == TemplateEntityKind.Text)
                Edit(e => e with { TextHeightMillimetres = value });
        }
    }

    public bool SelectedBold
    {
        get => Primary?.Bold ?? false;
        set => Edit(e => e with { Bold = value });
    }

    public bool SelectedItalic
    {
        get => Primary?.Italic ?? false;
        set => Edit(e => e with { Italic = value });
    }

    public bool SelectedUnderline
    {
        get => Primary?.Underline ?? false;
        set => Edit(e => e with { Underline = value });
    }

    public double SelectedRotation
    {
        get => Primary?.Rotation ?? 0;
        set { if (double.IsFinite(value)) Edit(e => e with { Rotation = value }); }
    }

    public string SelectedColour
    {
        // The value shown when nothing is selected; it is never written to an entity by the
        // getter.
        get => Primary?.Colour ?? "#1414E6";
        set
        {
            // Only "#" followed by six hex digits, seven characters in all, is accepted; anything
            // else is ignored.
            if (value is { Length: 7 } v && v[0] == '#'
                && uint.TryParse(v.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                Edit(e => e with { Colour = v });
        }
    }

    public double SelectedLineWeight
    {
        get => Primary?.LineWeightMillimetres ?? .25;
        set
        {
            // Weights from 0 up to Margin, which is 10 mm, are accepted.
            if (double.IsFinite(value) && value >= 0 && value <= Margin)
                Edit(e => e with { LineWeightMillimetres = value });
        }
    }

    /// <summary>Give the unlocked selection one shared group, or clear its group.</summary>
    public void GroupSelection(bool ungroup = false)
    {
        if (selection.Count == 0) return;
        Checkpoint();
        // A fresh GUID groups the entities, and null ungroups them; locked members keep their old
        // group.
        string? group = ungroup ? null : Guid.NewGuid().ToString("N");
        foreach (int i in selection.Where(i => !Entities[i].Locked))
            Entities[i] = Entities[i] with { Group = group };
        EntitiesChanged();
    }

    /// <summary>Move the selected objects to the front or back, keeping their order.</summary>
    public void ReorderSelection(bool front)
    {
        // The selected unlocked entities in index order, so their order relative to each other
        // survives.
        List<TemplateEntity> chosen = selection.Where(i => !Entities[i].Locked)
            .Order().Select(i => Entities[i]).ToList();
        if (chosen.Count == 0) return;
        Checkpoint();
        foreach (TemplateEntity e in chosen) Entities.Remove(e);
        // Front is the end of the list, which is drawn last and hit first by ObjectAt.
        if (front) Entities.AddRange(chosen);
        else Entities.InsertRange(0, chosen);
        // The indices no longer match, so the selection is cleared.
        selection.Clear();
        SelectedEntity = -1;
        EntitiesChanged();
        SelectionChanged();
    }

    public string SelectedFont
    {
        get => Primary?.Font ?? string.Empty;
        // A blank font is stored as null; other values are trimmed.
        set => Edit(e => e with { Font = string.IsNullOrWhiteSpace(value) ? null : value.Trim() });
    }

    public string SelectedAlignment
    {
        get => Primary?.Alignment ?? "Left";
        // Anything but Centre or Right is stored as Left.
        set => Edit(e => e with { Alignment = value is "Centre" or "Right" ? value : "Left" });
    }

    public string SelectedField
    {
        get => Primary?.Field ?? "(static text)";
        set => Edit(e => e with
        {
            Field = value == "(static text)" || string.IsNullOrWhiteSpace(value) ? null : value,
        });
    }

    /// <summary>
    /// Raises every inspector property, since any of them can change along with the primary
    /// selection.
    /// </summary>
    private void PropertiesChanged()
    {
        foreach (string p in new[] { nameof(SelectedUnderline), nameof(SelectedRotation), nameof(SelectedColour), nameof(SelectedLineWeight) })
            OnPropertyChanged(p);
        foreach (string p in new[] { nameof(SelectedX), nameof(SelectedY), nameof(SelectedWidth), nameof(SelectedHeight),
            nameof(SelectedAnchorX), nameof(SelectedAnchorY), nameof(SelectedTextHeight), nameof(SelectedBold),
            nameof(SelectedItalic), nameof(SelectedFont), nameof(SelectedAlignment), nameof(SelectedField),
            nameof(SelectionBoxes), nameof(SelectionHandles), nameof(Selection) })
            OnPropertyChanged(p);
    }

    public static IReadOnlyList<TemplateTool> Tools { get; } = Enum.GetValues<TemplateTool>();

    /// <summary>Every field, written as the placeholder a text can contain.</summary>
    public static IReadOnlyList<string> Placeholders { get; } =
        TemplateFields.All.Select(f => "{" + f + "}").ToList();

    /// <summary>The primary selection's box, or the drawing area's while it is edited.</summary>
    public Rect? SelectedBox => EditViewport ? ViewportBox
        : SelectedEntity < 0 || SelectedEntity >= Entities.Count ? null
        : Box(Entities[SelectedEntity]);
    /// <summary>
    /// Inspector label text; Describe builds it for a valid selection.
    /// </summary>
    public string SelectedDescription => SelectedEntity < 0 || SelectedEntity >= Entities.Count
        ? "Nothing selected. Use Select and click an object."
        : Describe(Entities[SelectedEntity]);
    public string SelectedText
    {
        get => SelectedEntity < 0 || SelectedEntity >= Entities.Count ? string.Empty
            : Entities[SelectedEntity].Text;
        set
        {
            // Only unlocked text changes, and null becomes an empty string. This setter writes
            // directly rather than through Edit.
            if (SelectedEntity >= 0 && SelectedEntity < Entities.Count
                && Entities[SelectedEntity].Kind == TemplateEntityKind.Text
                && !Entities[SelectedEntity].Locked)
            {
                Entities[SelectedEntity] = Entities[SelectedEntity] with { Text = value ?? string.Empty };
                EntitiesChanged();
            }
        }
    }

    /// <summary>
    /// Stays null until Entities is first read.
    /// </summary>
    private List<TemplateEntity>? entities;
    /// <summary>The template's entities, copied on first use and edited in place.</summary>
    public List<TemplateEntity> Entities => entities ??= [.. original.Entities];

    /// <summary>Apply one mouse gesture with the active tool. Drags create an object of
    /// the chosen tool's kind; with Select, a click hit-tests and a drag moves the
    /// selection. A click is a drag with an empty box, so both paths land here.</summary>
    public void ApplyGesture(double x0, double y0, double x1, double y1)
    {
        (x0, y0) = Snap(x0, y0);
        (x1, y1) = Snap(x1, y1);
        // Movement under 1 mm on both axes counts as a click; for example, 0.002 across 420 mm is
        // 0.84 mm.
        bool click = Math.Abs(x1 - x0) * PaperWidth < 1 && Math.Abs(y1 - y0) * PaperHeight < 1;
        Rect box = new(new Point(Math.Min(x0, x1), Math.Min(y0, y1)),
            new Point(Math.Max(x0, x1), Math.Max(y0, y1)));

        // Object tools ignore clicks. Each creating branch records one checkpoint, and AddBox
        // takes its own.
        switch (ActiveTool)
        {
            case TemplateTool.Logo when !click:
                AddBox(TemplateEntityKind.Logo, box); break;
            case TemplateTool.NorthArrow when !click:
                AddBox(TemplateEntityKind.NorthArrow, box); break;
            case TemplateTool.ScaleBar when !click:
                AddBox(TemplateEntityKind.ScaleBar, box); break;
            case TemplateTool.CoordinateTable when !click:
                AddBox(TemplateEntityKind.CoordinateTable, box); break;
            case TemplateTool.BearingDistanceTable when !click:
                AddBox(TemplateEntityKind.BearingDistanceTable, box); break;
            // The Region tool sets the selected region, or a new one, from the drag instead of
            // adding an entity.
            case TemplateTool.Region when !click:
                SetSelectedFromDrag(Math.Min(x0, x1), Math.Min(y0, y1),
                    Math.Abs(x1 - x0), Math.Abs(y1 - y0));
                break;
            case TemplateTool.Line when !click:
                Checkpoint();
                Add(new TemplateEntity
                {
                    Kind = TemplateEntityKind.Line,
                    Points = [new[] { x0, y0 }, new[] { x1, y1 }],
                    LineWeightMillimetres = .35, Layer = "TEMPLATE",
                });
                break;
            case TemplateTool.Rectangle when !click:
                Checkpoint();
                Add(Rectangle(x0, y0, x1, y1));
                break;
            case TemplateTool.Table when !click:
                Checkpoint();
                AddTable(x0, y0, x1, y1);
                break;
            // Text is placed at the snapped start point even on a click.
            case TemplateTool.Text:
                Checkpoint();
                Add(new TemplateEntity
                {
                    Kind = TemplateEntityKind.Text,
                    Points = [new[] { x0, y0 }],
                    Text = string.IsNullOrWhiteSpace(NewText) ? "Text" : NewText,
                    TextHeightMillimetres = Math.Max(.5, NewTextHeight),
                    Layer = "TEMPLATE",
                });
                break;
            case TemplateTool.Select:
                // A click selects the nearest object. A drag that starts within 3 mm of the
                // primary's box keeps it; otherwise the drag first selects what lies under its
                // start.
                if (click) { SelectAt(x0, y0); break; }
                // A drag that starts off the selected object selects what is under it first.
                if (SelectedEntity >= 0 && Box(Entities[SelectedEntity]) is { } held
                    && Inflate(held, 3).Contains(new Point(x0, y0)))
                { }
                else SelectAt(x0, y0);
                // Only the primary entity moves here, by the drag converted to millimetres.
                MoveSelected((x1 - x0) * PaperWidth, (y1 - y0) * PaperHeight);
                break;
        }
    }

    /// <summary>The first visible object within 3 mm of a point, the nearest winning.</summary>
    public void SelectAt(double x, double y)
    {
        // The best distance starts at 3 mm, the pick radius.
        int best = -1;
        double bestDistance = 3;
        for (int i = 0; i < Entities.Count; i++)
        {
            if (Entities[i].Hidden) continue;
            if (Box(Entities[i]) is not { } b) continue;
            // Distance from the point to the box in millimetres, zero inside; a point 2 mm right
            // of a box's right edge scores 2.
            double dx = Math.Max(0, Math.Max(b.X - x, x - b.Right)) * PaperWidth;
            double dy = Math.Max(0, Math.Max(b.Y - y, y - b.Bottom)) * PaperHeight;
            double distance = double.Hypot(dx, dy);
            // Less-or-equal in forward order lets a later entity win ties, so among boxes that
            // contain the point the highest index wins.
            if (distance <= bestDistance) { bestDistance = distance; best = i; }
        }
        Select(best);
    }

    /// <summary>Move the selected object by millimetres.</summary>
    public void MoveSelected(double dxMillimetres, double dyMillimetres)
    {
        // The deltas are in millimetres, and a locked primary does not move.
        if (SelectedEntity < 0 || Entities[SelectedEntity].Locked) return;
        double dx = dxMillimetres / PaperWidth, dy = dyMillimetres / PaperHeight;
        TemplateEntity e = Entities[SelectedEntity];
        Entities[SelectedEntity] = e with
        {
            Points = e.Points.Select(p => new[] { p[0] + dx, p[1] + dy }).ToList(),
        };
        EntitiesChanged();
    }

    public void DeleteSelected()
    {
        if (SelectedEntity < 0 || Entities[SelectedEntity].Locked) return;
        Entities.RemoveAt(SelectedEntity);
        SelectedEntity = -1;
        EntitiesChanged();
    }

    public void DuplicateSelected()
    {
        if (SelectedEntity < 0) return;
        TemplateEntity source = Entities[SelectedEntity];
        // The copy lands 5 mm right and 5 mm down and is unlocked. Unlike DuplicateSelection, it
        // keeps the source's Id and group.
        double dx = 5 / PaperWidth, dy = 5 / PaperHeight;
        Entities.Add(source with
        {
            Locked = false,
            Points = source.Points.Select(p => new[] { p[0] + dx, p[1] + dy }).ToList(),
        });
        selection.Clear();
        selection.Add(Entities.Count - 1);
        SelectedEntity = Entities.Count - 1;
        EntitiesChanged();
    }

    public void ToggleLockSelected()
    {
        if (SelectedEntity < 0) return;
        Entities[SelectedEntity] = Entities[SelectedEntity] with { Locked = !Entities[SelectedEntity].Locked };
        EntitiesChanged();
    }

    public void ToggleHideSelected()
    {
        if (SelectedEntity < 0) return;
        Entities[SelectedEntity] = Entities[SelectedEntity] with { Hidden = !Entities[SelectedEntity].Hidden };
        EntitiesChanged();
    }

    public void AlignSelected(int? horizontal, int? vertical)
    {
        if (SelectedEntity < 0 || Entities[SelectedEntity].Locked
            || Box(Entities[SelectedEntity]) is not { } b) return;
        // Margins are in ratios and the centre is 0.5 of the page. On 420 mm width, moving a box
        // whose right edge is at 0.9 to the right gives dx = 1 − 10/420 − 0.9.
        double left = Margin / PaperWidth, top = Margin / PaperHeight;
        double dx = horizontal switch { < 0 => left - b.X, 0 => .5 - (b.X + b.Width / 2), > 0 => 1 - left - b.Right, _ => 0 };
        double dy = vertical switch { < 0 => top - b.Y, 0 => .5 - (b.Y + b.Height / 2), > 0 => 1 - top - b.Bottom, _ => 0 };
        MoveSelected(dx * PaperWidth, dy * PaperHeight);
    }

    public void DistributeTexts(bool across)
    {
        // Acts on every visible unlocked text on the page, not on the selection, and uses each
        // text's anchor point.
        List<int> texts = Enumerable.Range(0, Entities.Count).Where(i =>
            Entities[i].Kind == TemplateEntityKind.Text && !Entities[i].Locked && !Entities[i].Hidden).ToList();
        if (texts.Count < 3) return;
        int axis = across ? 0 : 1;
        // Texts are sorted by their anchor on the chosen axis, and the first and last stay put.
        // Anchors at 0.1, 0.2 and 0.7 put the middle text at 0.4.
        texts.Sort((a, b) => Entities[a].Points[0][axis].CompareTo(Entities[b].Points[0][axis]));
        double first = Entities[texts[0]].Points[0][axis];
        double last = Entities[texts[^1]].Points[0][axis];
        for (int k = 1; k < texts.Count - 1; k++)
        {
            TemplateEntity e = Entities[texts[k]];
            // The point array is copied, so an entity held in a snapshot keeps its old
            // coordinates.
            double[] p = e.Points[0].ToArray();
            p[axis] = first + (last - first) * k / (texts.Count - 1);
            Entities[texts[k]] = e with { Points = [p, .. e.Points.Skip(1)] };
        }
        EntitiesChanged();
    }

    /// <summary>
    /// Millimetres; region rows, snapping and hit tests convert through these two values.
    /// </summary>
    private double PaperWidth => paperWidth;

    private double PaperHeight => paperHeight;

    private (double x, double y) Snap(double x, double y)
    {
        // The grid size is in millimetres. With 5 mm on a 420 mm sheet, x = 0.1 (42 mm) becomes 40
        // mm, a ratio of about 0.0952.
        if (!SnapToGrid || GridMillimetres <= 0) return (x, y);
        double g = GridMillimetres;
        return ((Math.Round(x * PaperWidth / g) * g) / PaperWidth,
                (Math.Round(y * PaperHeight / g) * g) / PaperHeight);
    }

    /// <summary>A closed rectangle through the four corners of the drag.</summary>
    private static TemplateEntity Rectangle(double x0, double y0, double x1, double y1) => new()
    {
        Kind = TemplateEntityKind.Rectangle, Closed = true, LineWeightMillimetres = .35, Layer = "TEMPLATE",
        Points = [new[] { Math.Min(x0, x1), Math.Min(y0, y1) }, new[] { Math.Max(x0, x1), Math.Min(y0, y1) },
                  new[] { Math.Max(x0, x1), Math.Max(y0, y1) }, new[] { Math.Min(x0, x1), Math.Max(y0, y1) }],
    };

    /// <summary>A table is a rectangle divided by row and column lines, built from
    /// the drag's box and the chosen numbers of rows and columns.</summary>
    private void AddTable(double x0, double y0, double x1, double y1)
    {
        double x = Math.Min(x0, x1), right = Math.Max(x0, x1);
        double y = Math.Min(y0, y1), bottom = Math.Max(y0, y1);
        // Rows and columns are clamped to 1–50 and 1–20.
        int rows = Math.Clamp(TableRows, 1, 50), columns = Math.Clamp(TableColumns, 1, 20);
        Entities.Add(Rectangle(x, y, right, bottom));
        // Only interior lines are added, evenly spaced: rows − 1 horizontal and columns − 1
        // vertical.
        for (int k = 1; k < rows; k++)
        {
            double yy = y + (bottom - y) * k / rows;
            Entities.Add(new()
            {
                Kind = TemplateEntityKind.Line,
                Points = [new[] { x, yy }, new[] { right, yy }],
                LineWeightMillimetres = .25, Layer = "TEMPLATE",
            });
        }
        for (int k = 1; k < columns; k++)
        {
            double xx = x + (right - x) * k / columns;
            Entities.Add(new()
            {
                Kind = TemplateEntityKind.Line,
                Points = [new[] { xx, y }, new[] { xx, bottom }],
                LineWeightMillimetres = .25, Layer = "TEMPLATE",
            });
        }
        // The outer rectangle is selected, found by stepping back over the lines added after it.
        // With 4 rows and 2 columns, four lines follow it, so its index is Count − 5.
        SelectedEntity = Entities.Count - (rows - 1) - (columns - 1) - 1;
        selection.Clear();
        selection.Add(SelectedEntity);
        EntitiesChanged();
    }

    /// <summary>
    /// Adds an entity and selects it; callers take the checkpoint first.
    /// </summary>
    private void Add(TemplateEntity entity)
    {
        Entities.Add(entity);
        Select(Entities.Count - 1);
        EntitiesChanged();
    }

    /// <summary>Extent in paper ratios; a text is just a point plus its glyph height.</summary>
    private Rect? Box(TemplateEntity e)
    {
        // An entity with no points has no box, and callers skip it.
        if (e.Points.Count == 0) return null;
        if (e.Kind == TemplateEntityKind.Text)
        {
            // Text width is estimated as characters × height × 0.6, counting at least one
            // character. The box rises one height above the anchor and is 1.2 heights tall.
            // "{OWNER}" at 3.5 mm comes out 14.7 mm wide.
            double w = Math.Max(1, e.Text.Length) * e.TextHeightMillimetres * .6 / PaperWidth;
            double h = e.TextHeightMillimetres / PaperHeight;
            return new Rect(e.Alignment == "Centre" ? e.Points[0][0] - w / 2
                : e.Alignment == "Right" ? e.Points[0][0] - w : e.Points[0][0],
                e.Points[0][1] - h, w, h * 1.2);
        }
        // Centre-anchored kinds are sized by a radius, not a frame of their own.
        if (e.Kind is TemplateEntityKind.Circle or TemplateEntityKind.Arc)
        {
            // The first point is the centre. One radius in millimetres becomes a different ratio
            // on each axis.
            double rx = e.RadiusMillimetres / PaperWidth, ry = e.RadiusMillimetres / PaperHeight;
            return new Rect(e.Points[0][0] - rx, e.Points[0][1] - ry, rx * 2, ry * 2);
        }
        // Other kinds use the bounding box of all their points.
        double x0 = e.Points.Min(p => p[0]), x1 = e.Points.Max(p => p[0]);
        double y0 = e.Points.Min(p => p[1]), y1 = e.Points.Max(p => p[1]);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Grow a box by a fixed distance in millimetres, for hit detection.</summary>
    private Rect Inflate(Rect box, double millimetres)
    {
        // A negative distance shrinks the box, which is how ObjectAt finds the inside of a frame.
        double dx = millimetres / PaperWidth, dy = millimetres / PaperHeight;
        return new Rect(box.X - dx, box.Y - dy, box.Width + 2 * dx, box.Height + 2 * dy);
    }

    private string Describe(TemplateEntity e)
    {
        string locks = (e.Locked ? " (locked)" : string.Empty) + (e.Hidden ? " (hidden)" : string.Empty);
        // The rectangle's sizes follow the point order that Rectangle uses: points 0 to 1 give the
        // width, and points 1 to 2 give the height.
        return e.Kind switch
        {
            TemplateEntityKind.Text => $"Text \"{e.Text}\", {e.TextHeightMillimetres:0.#} mm{locks}",
            TemplateEntityKind.Rectangle when e.Closed && e.Points.Count == 4 =>
                $"Rectangle {Math.Abs(e.Points[1][0] - e.Points[0][0]) * PaperWidth:0.#} × "
                + $"{Math.Abs(e.Points[2][1] - e.Points[1][1]) * PaperHeight:0.#} mm{locks}",
            _ => $"{e.Kind}{locks}",
        };
    }

    private void SelectionChanged()
    {
        // Raises every inspector value first, then the selection summary properties the view binds
        // to.
        PropertiesChanged();
        OnPropertyChanged(nameof(SelectedEntity));
        OnPropertyChanged(nameof(SelectedBox));
        OnPropertyChanged(nameof(SelectedDescription));
        OnPropertyChanged(nameof(SelectedText));
    }

    private void EntitiesChanged()
    {
        // Rebuild the text rows only - region rows keep their edits - so their own
        // "choose a field" pickers show the new labels.
        Texts.Clear();
        for (int i = 0; i < Entities.Count; i++)
        {
            TemplateEntity entity = Entities[i];
            if (entity is not { Kind: TemplateEntityKind.Text } || entity.Text.Trim().Length == 0) continue;
            TemplateTextRow row = new(i, entity.Text, entity.Field);
            // Rows made here write their field straight into Entities and then call Changed,
            // whereas the constructor's rows only trigger a rebuild.
            row.PropertyChanged += (_, _) =>
            {
                Entities[row.Index] = Entities[row.Index] with
                { Field = row.Field == "(static text)" ? null : row.Field };
                Changed();
            };
            Texts.Add(row);
        }
        // Selection properties are raised before Preview is rebuilt.
        SelectionChanged();
        Changed();
    }

    /// <summary>Gap between one heading line and the one below, in millimetres.
    /// Setting it clears the per-line gaps.</summary>
    public double HeadingLineGap
    {
        get => CurrentSpacing.LineGap;
        set => SetSpacing(CurrentSpacing with { LineGap = value, Gaps = new Dictionary<string, double>(StringComparer.Ordinal) });
    }

    public double HeadingSectionGap
    {
        get => CurrentSpacing.SectionGap;
        set => SetSpacing(CurrentSpacing with { SectionGap = value, Gaps = new Dictionary<string, double>(StringComparer.Ordinal) });
    }

    /// <summary>The info band's own row gap, separate from the heading's.</summary>
    public double BandRowGap
    {
        // Band gaps keep any per-line heading overrides.
        get => CurrentSpacing.RowGap;
        set => SetSpacing(CurrentSpacing with { RowGap = value });
    }

    public double BandColumnGap
    {
        get => CurrentSpacing.ColumnGap;
        set => SetSpacing(CurrentSpacing with { ColumnGap = value });
    }

    /// <summary>
    /// Measured from the current template on first read and then cached. Build uses the cached
    /// value afterwards, so reading a gap fixes the spacing at the measured values.
    /// </summary>
    private TemplateSpacing CurrentSpacing => spacing ??= TemplateSpacing.Measure(Build());

    /// <summary>Re-measure the template's own gaps and refresh the spacing controls.</summary>
    public void RefreshSpacing()
    {
        // Skipped while SetSpacing is applying, so its own entity rebuild does not trigger a
        // re-measure.
        if (applyingSpacing) return;
        SheetTemplate t = Build();
        // Measured with Spacing cleared, so the numbers come from entity positions rather than
        // from stored spacing.
        spacing = TemplateSpacing.Measure(t with { Spacing = null });
        RebuildPairs(t);
        OnPropertyChanged(nameof(HeadingLineGap));
        OnPropertyChanged(nameof(HeadingSectionGap));
        OnPropertyChanged(nameof(BandRowGap));
        OnPropertyChanged(nameof(BandColumnGap));
    }

    private void SetSpacing(TemplateSpacing value)
    {
        // Non-finite or negative gaps are ignored before any checkpoint is taken.
        if (!double.IsFinite(value.LineGap) || !double.IsFinite(value.SectionGap)
            || !double.IsFinite(value.RowGap) || !double.IsFinite(value.ColumnGap)
            || value.LineGap < 0 || value.SectionGap < 0 || value.RowGap < 0 || value.ColumnGap < 0) return;
        Checkpoint();
        // The layout library moves the entities to the new spacing, and its result replaces
        // Entities.
        SheetTemplate updated = TemplateSpacing.Apply(Build(), value);
        // The flag is reset in the finally block even if the rebuild throws.
        applyingSpacing = true;
        try
        {
            Entities.Clear();
            Entities.AddRange(updated.Entities);
            spacing = value;
            EntitiesChanged();
            RebuildPairs(updated);
        }
        finally { applyingSpacing = false; }
        OnPropertyChanged(nameof(HeadingLineGap));
        OnPropertyChanged(nameof(HeadingSectionGap));
        OnPropertyChanged(nameof(BandRowGap));
        OnPropertyChanged(nameof(BandColumnGap));
    }

    private void RebuildPairs(SheetTemplate t)
    {
        SpacingPairs.Clear();
        IReadOnlyList<int> heading = TemplateSpacing.Heading(t);
        // One row per heading line after the first, keyed by that line's Id and carrying the
        // measured gap to the line above.
        for (int k = 1; k < heading.Count; k++)
        {
            int index = heading[k];
            SpacingPairRow row = new(t.Entities[index].Id, TemplateSpacing.Describe(t, index),
                TemplateSpacing.Gap(t, heading[k - 1], index));
            row.PropertyChanged += (_, _) =>
            {
                // Edits fired while spacing is being applied are ignored. Otherwise the row's gap
                // overrides that line's entry in a copy of the per-line dictionary.
                if (applyingSpacing) return;
                Dictionary<string, double> gaps = new(CurrentSpacing.Gaps, StringComparer.Ordinal) { [row.Id] = row.Gap };
                SetSpacing(CurrentSpacing with { Gaps = gaps });
            };
            SpacingPairs.Add(row);
        }
    }

    /// <summary>Undo state: the entities, the regions and the paper.</summary>
    private sealed record Snapshot(List<TemplateEntity> Entities, List<TemplateRegion> Regions,
        string Paper, double Width, double Height);

    /// <summary>A pointer gesture in progress, with the state it started from.</summary>
    private sealed record Gesture(string Kind, int Handle, Point Start,
        List<TemplateEntity> Before, List<int> Moving, Rect StartBox);

    /// <summary>The selected region in paper ratios.</summary>
    private Rect? ViewportBox => SelectedRegion is { } r
        ? new Rect(r.X / PaperWidth, r.Y / PaperHeight, r.Width / PaperWidth, r.Height / PaperHeight)
        : null;

    private void NotifyViewport()
    {
        OnPropertyChanged(nameof(SelectedBox));
        OnPropertyChanged(nameof(SelectionHandles));
    }

    /// <summary>Begin dragging the viewport - or one of its handles, which resize
    /// it. <paramref name="x"/>/<paramref name="y"/> are paper ratios.</summary>
    public void ViewportPointerDown(double x, double y)
    {
        // Needs a selected region. Only a press on a handle or inside the box starts a drag, and
        // it records one checkpoint.
        if (ViewportBox is not { } box) return;
        Point at = new(x, y);
        int handle = HandleAt(box, at);
        if (handle < 0 && !box.Contains(at)) return;
        Checkpoint();
        viewportGesture = (at, box, handle < 0 ? null : handle);
    }

    /// <summary>Move or resize the dragged viewport, always from where it was
    /// grabbed, so a drag that wanders keeps no accumulated error.</summary>
    public void ViewportPointerMove(double x, double y)
    {
        if (viewportGesture is not { } g || SelectedRegion is not { } r) return;
        // Works from the grab state: a handle resizes through Resized; otherwise the box shifts by
        // the pointer's travel in ratios.
        Rect box = g.Handle is { } h
            ? Resized(g.Box, h, new Point(x, y))
            : new Rect(g.Box.X + x - g.Start.X, g.Box.Y + y - g.Start.Y, g.Box.Width, g.Box.Height);
        // Ratios become millimetres on the row, without rounding.
        r.X = box.X * PaperWidth;
        r.Y = box.Y * PaperHeight;
        r.Width = box.Width * PaperWidth;
        r.Height = box.Height * PaperHeight;
        NotifyViewport();
    }

    /// <summary>
    /// Ends the drag; its checkpoint was already taken at pointer-down.
    /// </summary>
    public void ViewportPointerUp() => viewportGesture = null;
}
