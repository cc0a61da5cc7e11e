/*
 * Holds fixed product identity strings and builds the About text from them, the assembly version
 * and the build channel.
 */
namespace DalveDex.Desktop;

public static class ProductInfo
{
    public const string Name = "GEO3NEX";
    public const string Company = "RALVETRO";
    public const string Tagline = "Professional Surveying & Geospatial Drafting";

    public static string Version => typeof(ProductInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The closing phrase depends on BuildChannel.IsPrivate.
    /// </summary>
    public static string AboutText =>
        $"{Name}{Environment.NewLine}{Environment.NewLine}{Tagline}{Environment.NewLine}{Environment.NewLine}" +
        $"by {Company}{Environment.NewLine}{Environment.NewLine}Version {Version} — " +
        (DalveDex.Core.BuildChannel.IsPrivate
            ? "PRIVATE TEST BUILD — automatic updates and background cloud/licence refresh disabled"
            : "field test release");
}
