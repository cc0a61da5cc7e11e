// Stand-in for netDxf (not served by the package registry): LAYOUT and IMAGEDEF objects.
using netDxf.Units;

namespace netDxf.Objects;

/// <summary>Model space, or a paper-space sheet.</summary>
public sealed class Layout
{
    public const string ModelSpaceName = "Model";

    public Layout(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    public string Name { get; }
    public bool IsPaperSpace => !string.Equals(Name, ModelSpaceName, StringComparison.OrdinalIgnoreCase);
    public Vector2 MinLimit { get; set; }
    public Vector2 MaxLimit { get; set; } = new(420, 297);
}

/// <summary>An external raster file that IMAGE entities show.</summary>
public sealed class ImageDefinition
{
    public ImageDefinition(string name, string file, int width, double horizontalResolution, int height,
        double verticalResolution, ImageResolutionUnits units)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(file) : name;
        File = file;
        Width = width;
        Height = height;
        HorizontalResolution = horizontalResolution;
        VerticalResolution = verticalResolution;
        ResolutionUnits = units;
    }

    internal string Name { get; }
    public string File { get; }
    /// <summary>Pixels across.</summary>
    internal int Width { get; }
    /// <summary>Pixels down.</summary>
    internal int Height { get; }
    internal double HorizontalResolution { get; }
    internal double VerticalResolution { get; }
    internal ImageResolutionUnits ResolutionUnits { get; }
}
