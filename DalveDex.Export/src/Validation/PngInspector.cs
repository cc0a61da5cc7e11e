using System.Globalization;
using SkiaSharp;

namespace DalveDex.Export.Validation;

/// <summary>Reads an exported PNG's header back and checks that it is a PNG of the size the sheet needs.</summary>
public static class PngInspector
{
    public static IEnumerable<ExportIssue> Validate(byte[] png, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(png);
        using var data = SKData.CreateCopy(png);
        using var codec = SKCodec.Create(data);
        if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Png)
        {
            yield return new ExportIssue(ExportSeverity.Error, "The image that was written could not be read back as a PNG.");
            yield break;
        }

        if (codec.Info.Width != width || codec.Info.Height != height)
        {
            yield return new ExportIssue(ExportSeverity.Error, string.Create(CultureInfo.CurrentCulture,
                $"The PNG is {codec.Info.Width} × {codec.Info.Height} pixels; the sheet needs {width} × {height}."));
        }
    }
}
