/*
 * Covers RgbaColor parsing and colour arithmetic. Parsing accepts six or eight hex digits with at
 * most one leading # and surrounding spaces, and ToString writes alpha even when the text had
 * none. WithMinimumContrast moves a colour toward black or white until its contrast ratio reaches
 * a target, keeping alpha. WithOpacity and Mix round channel values half away from zero.
 */
using DalveDex.Core.Styling;

namespace DalveDex.Tests.Core;

public class RgbaColorTests
{
    [Fact]
    public void Hex_text_parses_with_or_without_alpha()
    {
        Assert.Equal(new RgbaColor(255, 170, 0, 128), RgbaColor.Parse("#FFAA0080"));
        Assert.Equal(new RgbaColor(255, 170, 0), RgbaColor.Parse(" ffaa00 "));
        // Six-digit input gets full alpha, which ToString prints as FF.
        Assert.Equal("#FFAA00FF", RgbaColor.Parse("#ffaa00").ToString());
        Assert.Throws<FormatException>(() => RgbaColor.Parse("#FFF"));
        Assert.Throws<FormatException>(() => RgbaColor.Parse("##FFAA00"));
        Assert.Throws<FormatException>(() => RgbaColor.Parse("#GGAA00"));
    }

    [Fact]
    public void Contrast_is_raised_toward_black_or_white_keeping_alpha()
    {
        Assert.Equal(21, RgbaColor.ContrastRatio(RgbaColor.Black, RgbaColor.White), 9);

        var yellow = new RgbaColor(255, 220, 0, 200);
        // Yellow on white is too light, so it is darkened. R drops but stays above 0, so the
        // colour moves only as far as the ratio needs.
        var onWhite = yellow.WithMinimumContrast(RgbaColor.White, 3.0);
        Assert.True(RgbaColor.ContrastRatio(onWhite, RgbaColor.White) >= 3.0);
        Assert.True(onWhite.R < yellow.R && onWhite.R > 0);
        Assert.Equal(200, onWhite.A);

        var navy = new RgbaColor(0, 0, 90);
        Assert.True(navy.WithMinimumContrast(RgbaColor.Black, 4.5).B > navy.B);
        // Transparent comes back unchanged.
        Assert.Equal(RgbaColor.Transparent, RgbaColor.Transparent.WithMinimumContrast(RgbaColor.Black));
        // A mid grey that white cannot clear is darkened instead.
        var grey = new RgbaColor(150, 150, 150);
        // Called without a ratio, the result is checked against 3.0. Against a mid grey,
        // lightening cannot reach that ratio, so the colour is darkened.
        Assert.True(RgbaColor.ContrastRatio(new RgbaColor(120, 120, 120).WithMinimumContrast(grey), grey) >= 3.0);
    }

    [Fact]
    public void Opacity_and_mixing_round_half_away_from_zero()
    {
        // 255 × 0.5 = 127.5 rounds away from zero to 128.
        Assert.Equal(128, RgbaColor.White.WithOpacity(0.5).A);
        Assert.Throws<ArgumentOutOfRangeException>(() => RgbaColor.White.WithOpacity(1.5));
        // At 0.5 each colour channel rounds up to 128. A factor of 7 gives white's channels, so
        // the factor is held at the end of the range; alpha stays 0 in both results.
        Assert.Equal(new RgbaColor(128, 128, 128, 0), RgbaColor.Mix(RgbaColor.Transparent, RgbaColor.White, 0.5));
        Assert.Equal(RgbaColor.White with { A = 0 }, RgbaColor.Mix(RgbaColor.Transparent, RgbaColor.White, 7));
    }
}
