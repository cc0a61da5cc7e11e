using DalveDex.Recognition;

namespace DalveDex.Desktop.Recognition;

using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

/// <summary>
/// Text recognition through the Windows OCR engine, and decoding of multi-frame
/// images for the plan importer.
/// </summary>
public sealed class WindowsOcrEngine : IOcrEngine, IPlanImageDecoder
{
    /// <summary>
    /// Null when Windows has no OCR language for the user's profile; every caller checks
    /// IsAvailable or gets an empty result instead of an exception.
    /// </summary>
    private readonly OcrEngine? engine;

    public WindowsOcrEngine()
    {
        // A machine without the OCR component or a usable language list throws rather than
        // returning null, so these failures are folded into the same unavailable state.
        try
        {
            this.engine = OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or PlatformNotSupportedException)
        {
            this.engine = null;
        }
    }

    /// <summary>
    /// Decodes every frame to PNG, refusing documents with more than 60 frames,
    /// frames over 80 megapixels or more than 250 MB of encoded output. Off the
    /// UI thread: a full-size scan decodes to hundreds of megabytes.
    /// </summary>
    public Task<IReadOnlyList<byte[]>> DecodeFramesAsync(byte[] image, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            using var source = new MemoryStream(image);
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                source, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.Default);

            var frames = new System.Collections.Generic.List<byte[]>();
            long decodedBytes = 0;
            // Checked before any frame is encoded, so an oversized document is refused without
            // spending the work on its first sixty frames.
            if (decoder.Frames.Count > 60)
            {
                throw new NotSupportedException(
                    "The image has more than 60 frames. Split it before importing.");
            }

            foreach (var frame in decoder.Frames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Widened to long before multiplying: two 50,000-pixel sides give 2,500,000,000,
                // which overflows int.
                var pixels = (long)frame.PixelWidth * frame.PixelHeight;
                if (pixels > 80_000_000L)
                {
                    throw new NotSupportedException(
                        "An image frame exceeds 80 megapixels. Reduce its resolution before importing.");
                }

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(frame);
                using var encoded = new MemoryStream();
                encoder.Save(encoded);

                // The budget counts encoded PNG bytes across all frames, so several moderate
                // frames can together exceed it even when each one passes the pixel check.
                decodedBytes += encoded.Length;
                // 262,144,000 bytes is 250 × 1,048,576, the 250 MB named in the message.
                if (decodedBytes > 262_144_000L)
                {
                    throw new NotSupportedException(
                        "Decoded images exceed 250 MB. Split the document before importing.");
                }

                frames.Add(encoded.ToArray());
            }

            return (IReadOnlyList<byte[]>)frames;
        }, cancellationToken);

    public bool IsAvailable => this.engine is not null;

    public string UnavailableReason => this.engine is null
        ? "Windows has no OCR language installed for your language (Settings, Time and language, Language and region: add English with its text recognition feature)."
        : string.Empty;

    public async Task<IReadOnlyList<RecognisedText>> RecogniseAsync(byte[] image, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (this.engine is null)
        {
            return Array.Empty<RecognisedText>();
        }

        // The WinRT decoder reads only from a random-access stream, so the bytes are copied in and
        // the position rewound to the start before decoding.
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(image.AsBuffer());
        stream.Seek(0);
        cancellationToken.ThrowIfCancellationRequested();

        var decoder = await BitmapDecoder.CreateAsync(stream);
        var sourceWidth = decoder.PixelWidth;
        var sourceHeight = decoder.PixelHeight;
        var scale = 1.0;
        // The engine refuses larger bitmaps, so the longer side is scaled down to its maximum and
        // the aspect ratio kept; for example a 20,000 × 10,000 scan against a 10,000 limit gives
        // 0.5, so 10,000 × 5,000.
        var engineMaximum = OcrEngine.MaxImageDimension;
        if (sourceWidth > engineMaximum || sourceHeight > engineMaximum)
        {
            scale = (double)engineMaximum / Math.Max(sourceWidth, sourceHeight);
        }

        // A scan reaches the engine in whatever orientation it has, but its
        // labels run horizontally only at upright. Each attitude is tried in
        // turn, and the run with the most links wins.
        var best = new List<RecognisedText>();
        var bestScore = -1;
        var rotations = new[]
        {
            BitmapRotation.None,
            BitmapRotation.Clockwise90Degrees,
            BitmapRotation.Clockwise180Degrees,
            BitmapRotation.Clockwise270Degrees,
        };
        foreach (var rotation in rotations)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1.0, sourceWidth * scale),
                ScaledHeight = (uint)Math.Max(1.0, sourceHeight * scale),
                Rotation = rotation,
            };
            using var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

            var result = await this.engine.RecognizeAsync(bitmap);

            cancellationToken.ThrowIfCancellationRequested();
            var found = new List<RecognisedText>();
            foreach (var line in result.Lines)
            {
                foreach (var word in line.Words)
                {
                    // The engine's boxes are in the rotated bitmap; the original
                    // region maps them back onto the upright source.
                    var left = word.BoundingRect.X / scale;
                    var top = word.BoundingRect.Y / scale;
                    var width = word.BoundingRect.Width / scale;
                    var height = word.BoundingRect.Height / scale;
                    var upright = rotation switch
                    {
                        BitmapRotation.Clockwise90Degrees => new SourceRegion(top, sourceHeight - left - width, height, width),
                        BitmapRotation.Clockwise180Degrees => new SourceRegion(sourceWidth - left - width, sourceHeight - top - height, width, height),
                        BitmapRotation.Clockwise270Degrees => new SourceRegion(sourceWidth - top - height, left, height, width),
                        _ => new SourceRegion(left, top, width, height),
                    };
                    // The box itself stays in rotated coordinates; only OriginalRegion refers to
                    // the upright source. Every word gets the same fixed OCR confidence.
                    found.Add(new RecognisedText(word.Text, left, top, width, height, PlanInterpreter.OcrConfidence, ValueSource.Ocr)
                    {
                        OriginalRegion = upright,
                    });
                }
            }

            var interpretation = PlanInterpreter.Interpret(found);
            var score = interpretation.Coordinates.Count(c =>
                c.Record.X.HasValue && c.Record.Y.HasValue) + interpretation.Legs.Count;
            // The empty-list test lets the first attitude win even when every score is zero, so a
            // page with text but no links still returns its words.
            if (score > bestScore || best.Count == 0)
            {
                best = found;
                bestScore = score;
            }

            // Later attitudes win only when strictly better, so a tie keeps the earlier, less
            // rotated result.
            if (score >= 3)
            {
                // Three bound points under one attitude is a real result; the
                // remaining probes would only cost another full bitmap each.
                break;
            }
        }

        return best;
    }
}
