using System.Globalization;

namespace DalveDex.Layout;

/// <summary>A point on the print page, in millimetres from its top-left corner, <see cref="Y"/> growing downwards.</summary>
/// <param name="X">Millimetres from the page's left edge.</param>
/// <param name="Y">Millimetres from the page's top edge.</param>
public readonly record struct PagePoint(double X, double Y)
{
    /// <summary>This point shifted by <paramref name="deltaX"/> and <paramref name="deltaY"/> millimetres.</summary>
    public PagePoint Offset(double deltaX, double deltaY)
    {
        return new PagePoint(X + deltaX, Y + deltaY);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        // The invariant culture keeps a point decimal separator whatever the user's locale, with
        // two decimal places.
        return $"{X.ToString("F2", CultureInfo.InvariantCulture)}mm, {Y.ToString("F2", CultureInfo.InvariantCulture)}mm";
    }
}
