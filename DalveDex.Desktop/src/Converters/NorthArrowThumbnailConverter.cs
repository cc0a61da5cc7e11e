using DalveDex.Layout;
using DalveDex.Layout.Rendering;
using DalveDex.Rendering.Skia;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Path = System.Windows.Shapes.Path;

namespace DalveDex.Desktop.Converters;

/// <summary>
/// The north arrow's preview shapes. Drawn through the same styles the sheet itself
/// uses, so the combo boxes cannot show a mark the sheet would draw differently.
/// </summary>
public sealed class NorthArrowThumbnailConverter : IValueConverter
{
    /// <summary>
    /// One bitmap per style name, kept for the life of the process; ordinal comparison makes names
    /// that differ only in case separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> Thumbnails =
        new(StringComparer.Ordinal);
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var style = NorthArrowStyles.OverrideName(value as string);
        // GetOrAdd may run Render more than once for the same style under contention; only one
        // result is kept.
        return style is null ? null : Thumbnails.GetOrAdd(style, Render);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.DependencyProperty.UnsetValue;

    private static BitmapImage Render(string style)
    {
        using var surface = SKSurface.Create(new SKImageInfo(64, 64));
        surface.Canvas.Clear(SKColors.White);
        // The 18 × 28 page rectangle at scale 2 with offsets 14 and 4 occupies 36 × 56 pixels,
        // centred horizontally within the 64-pixel surface.
        using var drawing = new SkiaDrawingSurface(surface.Canvas, new Rendering.ScreenSize(64, 64));
        NorthArrowStyles.Resolve(style).Draw(
            drawing, new PageTransform(2.0, 14.0, 4.0),
            new PageRect(0, 0, 18, 28), Core.Styling.RgbaColor.Parse("#152E27"), 0.65);

        using var image = surface.Snapshot();
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(encoded.ToArray());
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed when this
        // method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Frozen so that bindings on any thread can share the cached bitmap.
        bitmap.Freeze();
        return bitmap;
    }
}

/// <summary>
/// Checks a survey tool button when the selected tool matches its parameter, and
/// selects that tool when the button is checked; unchecking changes nothing.
/// </summary>
public sealed class ToolMatchConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Canvas.SurveyTool t
           && parameter is string p
           && Enum.TryParse<Canvas.SurveyTool>(p, out var expected)
           && t == expected;

    /// <summary>
    /// Returning DoNothing on uncheck leaves the selected tool unchanged, so unchecking a button
    /// never clears the selection.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is string p && Enum.TryParse<Canvas.SurveyTool>(p, out var t)
            ? t
            : System.Windows.Data.Binding.DoNothing;
}
