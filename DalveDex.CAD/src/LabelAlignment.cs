namespace DalveDex.CAD;

/// <summary>Where a <see cref="CadPoint"/>'s text label sits relative to the marker.</summary>
public enum LabelAlignment
{
    /// <summary>
    /// Member order fixes the underlying integer values, with UpperRight as the default.
    /// </summary>
    UpperRight,

    Centre,

    Above,

    Below,
}
