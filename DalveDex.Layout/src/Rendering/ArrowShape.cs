namespace DalveDex.Layout.Rendering;

/// <summary>
/// This enum is internal, so its member order can change without affecting code outside this
/// assembly.
/// </summary>
internal enum ArrowShape
{
    Compass,
    Open,
    Double,
    Filled,
    Outline,
    Rose,
    Modern,
    Simple,
}
