namespace DalveDex.Rendering;

/// <summary>How a stroked line's end is drawn.</summary>
public enum StrokeCap
{
    /// <summary>Flat end at the endpoint.</summary>
    Butt,

    /// <summary>Rounded end, a half-circle lying outwards of the endpoint.</summary>
    Round
}

/// <summary>Anchor options relative to the requested text origin.</summary>
public enum TextAnchor
{
    /// <summary>Left edge.</summary>
    Left,

    /// <summary>Centre.</summary>
    Centre,

    /// <summary>Right edge.</summary>
    Right
}
