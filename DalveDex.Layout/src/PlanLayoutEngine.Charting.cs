using DalveDex.Geometry;
using DalveDex.Layout.Templates;

namespace DalveDex.Layout;

public static partial class PlanLayoutEngine
{
    /// <summary>Line pitch of the charting header, as a multiple of the heading height.</summary>
    private const double HeaderLinePitch = 1.9;

    /// <summary>
    /// The cadastral charting sheet: the north arrow at the top, the centred header lines,
    /// the scale bar and the footer lines (origin, area) stacked down from the top of the content,
    /// and the drawing below them. A sheet template supplies the border, the drawing area and the
    /// slots of the arrow and scale bar; its fixed regions and furniture are kept off the drawing.
    /// A drafting that shows the key plan places the control inset.
    /// </summary>
    private static PlanLayout BuildCharting(
        SurveyPlanTemplate template,
        PaperSize paper,
        PageOrientation orientation,
        BoundingBox extent,
        PlanScale? scaleOverride,
        BoundingBox? contextExtent,
        PlanDrafting? drafting,
        SheetTemplate? sheet)
    {
        PageRect page = paper.Bounds(orientation);
        double furnitureScale = SheetFurniture.Factor(template, page);
        template = SheetFurniture.Scaled(template, furnitureScale);

        PageRect frameOuter, frameInner, content;
        if (sheet is null)
        {
            frameOuter = template.Margins.Apply(page);
            frameInner = frameOuter.Inset(Math.Max(0, template.FrameInsetMillimetres));
            content = frameInner.Inset(template.ContentPaddingMillimetres);
        }
        else
        {
            frameOuter = sheet.BorderOn(page);
            frameInner = frameOuter;
            content = KeepClearOfSheet(sheet, page, sheet.ToPage(sheet.DrawingArea, page));
        }

        double line = template.HeadingHeightMillimetres * HeaderLinePitch;
        bool heading = sheet?.DrawHeading ?? true;
        PageRect remaining = content;
        PageRect northArrow = PageRect.Empty;
        PageRect headerTop = PageRect.Empty;
        PageRect headerBottom = PageRect.Empty;
        PageRect scaleBar = PageRect.Empty;
        PageRect? arrowSlot = sheet?.PlaceholderOn(TemplateEntityKind.NorthArrow, page);
        PageRect? barSlot = sheet?.PlaceholderOn(TemplateEntityKind.ScaleBar, page);

        // The arrow stands at the top centre, over the header, unless the sheet gives it a slot.
        if (arrowSlot is { } givenArrow)
        {
            northArrow = givenArrow;
        }
        else if (template.NorthArrow == NorthArrowPlacement.TopCentre && remaining.IsUsable)
        {
            double size = Math.Min(template.NorthArrowHeightMillimetres, remaining.Height * 0.3);
            double width = size * TitleBlockShareOfColumn;
            northArrow = new PageRect(remaining.Centre.X - (width / 2), remaining.Y, width, size);
            remaining = remaining.Inset(0, size + (line * 0.3), 0, 0);
        }

        if (heading)
        {
            (headerTop, remaining) = remaining.SplitTop(template.HeaderLines.Count * line);
        }

        if (template.ShowScaleBar && barSlot is { } givenBar)
        {
            scaleBar = givenBar;
        }
        else if (template.ShowScaleBar && heading)
        {
            // The bar sits between the header and footer lines, at most 95 mm or 60% of the width.
            double barHeight = line * HeaderLinePitch;
            double barWidth = Math.Min(remaining.Width * 0.6, 95);
            (PageRect strip, remaining) = remaining.SplitTop(barHeight);
            scaleBar = new PageRect(strip.Centre.X - (barWidth / 2), strip.Y, barWidth, strip.Height);
        }

        if (heading)
        {
            (headerBottom, remaining) = remaining.SplitTop(template.HeaderFooterLines.Count * line);
            // Half a line of breathing room under the bands.
            remaining = remaining.Inset(0, line * 0.5, 0, 0);
        }
        else if (template.ShowScaleBar && !scaleBar.IsUsable && remaining.Height > ScaleBarHeightMillimetres * furnitureScale * 3)
        {
            (remaining, scaleBar) = remaining.SplitBottom(ScaleBarHeightMillimetres * furnitureScale);
        }

        PageRect keyPlan = PageRect.Empty;
        if (drafting is { ShowKeyPlan: true })
        {
            (keyPlan, remaining) = PlaceInset(drafting, remaining, frameInner);
        }

        PageRect drawing = remaining;
        ScaleChoice choice = scaleOverride is { } manual
            ? DescribeOverride(manual, extent, drawing)
            : ScaleEngine.Choose(new ScaleRequest(extent, drawing, template.CandidateScales.Count > 0 ? template.CandidateScales : null, template.BreathingSpace));
        PlanProjection projection = new(choice.Scale, drawing, ComposeCentre(choice.Scale, drawing, extent, contextExtent));
        if (!northArrow.IsUsable && arrowSlot is null)
        {
            northArrow = template.NorthArrow == NorthArrowPlacement.TopCentre ? PageRect.Empty : PlaceNorthArrow(template, drawing);
        }

        return new PlanLayout
        {
            Template = template,
            Paper = paper,
            Orientation = orientation,
            Page = page,
            FrameOuter = frameOuter,
            FrameInner = frameInner,
            Content = content,
            Drawing = drawing,
            TitleBlock = PageRect.Empty,
            CoordinateTable = PageRect.Empty,
            BearingTable = PageRect.Empty,
            ControlSchedule = PageRect.Empty,
            ControlDiagram = PageRect.Empty,
            NorthArrow = northArrow,
            ScaleBar = scaleBar,
            Projection = projection,
            Scale = choice,
            GeometryExtent = projection.PageExtentOf(extent),
            HeaderTop = headerTop,
            HeaderBottom = headerBottom,
            KeyPlan = keyPlan,
        };
    }

    /// <summary>
    /// A sheet template's drawing area with its fixed regions and its own furniture (everything but
    /// the border) cut away along the edge they stand nearer, so the survey is fitted clear of them.
    /// </summary>
    private static PageRect KeepClearOfSheet(SheetTemplate sheet, PageRect page, PageRect area)
    {
        PageRect placed = sheet.PlacedOn(page);
        var blocks = sheet.Regions.Where(r => r.IsFixed).Select(r => sheet.ToPage(r, page)).ToList();
        foreach (var entity in sheet.Entities.Where(e => !e.Hidden))
        {
            if (TemplateLayout.Box(entity, placed.Width, placed.Height) is { } box)
            {
                var onPage = box with { X = placed.X + box.X, Y = placed.Y + box.Y };
                // The border spans most of the sheet both ways; it frames the drawing rather than blocking it.
                if (onPage.Width <= placed.Width * 0.6 || onPage.Height <= placed.Height * 0.6)
                    blocks.Add(onPage);
            }
        }

        double top = area.Y, bottom = area.Bottom;
        foreach (var block in blocks.Where(b => b.IsUsable && b.Intersects(area)))
        {
            if (block.Centre.Y < area.Centre.Y)
                top = Math.Max(top, block.Bottom + GutterMillimetres);
            else
                bottom = Math.Min(bottom, block.Y - GutterMillimetres);
        }

        return new PageRect(area.X, top, area.Width, Math.Max(0, bottom - top));
    }

    /// <summary>
    /// The control-map inset in the drawing region, sized and placed as the drafting says, then moved by
    /// its offsets inside the frame; with the region left for the survey. A band (top, bottom,
    /// left, right, below the drawing) is taken out of the drawing region; a corner or custom spot
    /// stands over it. Too small a sheet gets no inset.
    /// </summary>
    private static (PageRect Inset, PageRect Remaining) PlaceInset(PlanDrafting drafting, PageRect region, PageRect frame)
    {
        if (!region.IsUsable)
            return (PageRect.Empty, region);

        (double width, double height) = drafting.InsetSize switch
        {
            ControlInsetSize.Custom => (drafting.InsetWidthMillimetres, drafting.InsetHeightMillimetres),
            ControlInsetSize.Small => (region.Width * 0.3, region.Width * 0.3 * 110 / 150),
            ControlInsetSize.Medium => (region.Width * 0.4, region.Width * 0.4 * 110 / 150),
            ControlInsetSize.Large => (region.Width * 0.5, region.Width * 0.5 * 110 / 150),
            _ => FittedInset(drafting),
        };
        width = Math.Min(width, region.Width);
        height = Math.Min(height, region.Height * 0.5);
        if (!(width > 0) || !(height > 0))
            return (PageRect.Empty, region);

        PageRect inset;
        PageRect remaining = region;
        switch (drafting.InsetPosition)
        {
            case ControlInsetPosition.Top:
                (inset, remaining) = region.SplitTop(height);
                remaining = remaining.Inset(0, GutterMillimetres, 0, 0);
                inset = new PageRect(inset.Centre.X - (width / 2), inset.Y, width, inset.Height);
                break;
            case ControlInsetPosition.Left:
                inset = new PageRect(region.X, region.Centre.Y - (height / 2), width, height);
                remaining = region.Inset(width + GutterMillimetres, 0, 0, 0);
                break;
            case ControlInsetPosition.Right:
                inset = new PageRect(region.Right - width, region.Centre.Y - (height / 2), width, height);
                remaining = region.Inset(0, 0, width + GutterMillimetres, 0);
                break;
            case ControlInsetPosition.TopLeft:
                inset = new PageRect(region.X, region.Y, width, height);
                break;
            case ControlInsetPosition.TopRight:
                inset = new PageRect(region.Right - width, region.Y, width, height);
                break;
            case ControlInsetPosition.BottomLeft:
                inset = new PageRect(region.X, region.Bottom - height, width, height);
                break;
            case ControlInsetPosition.BottomRight:
                inset = new PageRect(region.Right - width, region.Bottom - height, width, height);
                break;
            case ControlInsetPosition.Custom:
                inset = new PageRect(frame.X + drafting.InsetXMillimetres, frame.Y + drafting.InsetYMillimetres, width, height);
                break;
            default:
                // Automatic, Bottom and Band: a band below the drawing, the inset centred in it.
                (remaining, inset) = region.SplitBottom(height);
                remaining = remaining.Inset(0, 0, 0, GutterMillimetres);
                inset = new PageRect(inset.Centre.X - (width / 2), inset.Y, width, inset.Height);
                break;
        }

        // The survey keeps at least 40 mm of height, or the inset is given up.
        if (remaining.Height < 40 || remaining.Width < 40)
            return (PageRect.Empty, region);

        return (ControlInsetLayout.Offset(inset, frame, drafting.KeyPlanOffsetXMillimetres, drafting.KeyPlanOffsetYMillimetres), remaining);
    }

    /// <summary>
    /// The inset that holds the key plan's extent at its own scale inside the key-plan frame's margins,
    /// or the drafting's inset size when the key plan has no extent or scale yet.
    /// </summary>
    private static (double Width, double Height) FittedInset(PlanDrafting drafting)
    {
        if (drafting.KeyPlanExtent is not { } extent || drafting.KeyPlanScale is not { } scale)
            return (drafting.InsetWidthMillimetres, drafting.InsetHeightMillimetres);

        double grow = 1 + (2 * KeyPlanFrame.BreathingSpace);
        // KeyPlanFrame.DrawingArea keeps 6 mm each side, the caption line above and 14 mm below.
        return ((scale.GroundToPage(extent.Width) * grow) + 12,
            (scale.GroundToPage(extent.Height) * grow) + KeyPlanFrame.CaptionHeight - 2 + 14);
    }
}
