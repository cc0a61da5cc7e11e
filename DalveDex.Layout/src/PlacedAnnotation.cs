namespace DalveDex.Layout;

/// <summary>
/// One laid-out piece of plan text: what it says, where it is written from, how it leans, the box
/// it covers on the page, and the leader lines drawn back to what it names.
/// </summary>
public sealed record PlacedAnnotation
{
    /// <param name="text">The text.</param>
    /// <param name="anchor">Where the text is written from, page millimetres.</param>
    /// <param name="rotationRadians">Its rotation, counter-clockwise as the drawing surface turns text.</param>
    /// <param name="box">The page area it covers.</param>
    /// <param name="centred">Whether the anchor is the text's centre rather than its start.</param>
    /// <param name="conflict">Whether it was placed over something despite the search.</param>
    /// <param name="leader">Its leader segments; none when omitted.</param>
    public PlacedAnnotation(string text, PagePoint anchor, double rotationRadians, PageRect box,
        bool centred, bool conflict, IReadOnlyList<(PagePoint From, PagePoint To)>? leader = null)
    {
        Text = text;
        Anchor = anchor;
        RotationRadians = rotationRadians;
        Box = box;
        Centred = centred;
        Conflict = conflict;
        Leader = leader ?? [];
    }

    public string Text { get; init; }

    public PagePoint Anchor { get; init; }

    public double RotationRadians { get; init; }

    public PageRect Box { get; init; }

    public bool Centred { get; init; }

    /// <summary>True when the label could not be placed clear of everything else.</summary>
    public bool Conflict { get; init; }

    /// <summary>The leader segments, never null.</summary>
    public IReadOnlyList<(PagePoint From, PagePoint To)> Leader { get; init; }
}
