using DalveDex.Data.Import;
using DalveDex.Geometry;
using DalveDex.Survey;

namespace DalveDex.Recognition;

/// <summary>What a recognised line on a plan is worth, before any map "point" is made of it.</summary>
public enum ImportItemKind
{
    /// <summary>
    /// Not documented; it is the first member, so default(ImportItemKind) is Field.
    /// </summary>
    Field,
    /// <summary>A single coordinate worth offering as a corner or feature point.</summary>
    Point,
    /// <summary>The start point of a parcel trace.</summary>
    Start,
    /// <summary>Descriptive text worth keeping as an annotation.</summary>
    Annotation,
    /// <summary>
    /// The last member has no comment describing it.
    /// </summary>
    ReferenceImage
}
