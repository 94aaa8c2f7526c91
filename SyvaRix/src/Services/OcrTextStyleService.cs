/*
 * Picks a font name for subtitle text and sorts OCR text blocks into title, subtitle or body
 * roles. Installed font family names are read once and cached, and font matching searches them for
 * a medium-weight variant of the title font, then of the body font. Classification scores each
 * block by its height relative to the image, raised a little by a stroke density sampled from the
 * image when it can be opened. Each score is then compared with the median score of all blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace SyvaRix.Services;

internal static class OcrTextStyleService
{
    /// <summary>
    /// Lazy&lt;T&gt; built from a delegate runs LoadInstalledFonts at most once, even with
    /// concurrent first callers, and every later call reuses that array, including an empty one
    /// left by a failed load.
    /// </summary>
    private static readonly Lazy<string[]> InstalledFonts = new(LoadInstalledFonts);
    /// <summary>
    /// These tokens are matched case-insensitively as substrings anywhere in a font name, so a name
    /// counts as a medium variant whether the weight word is at its end or in its middle.
    /// </summary>
    private static readonly string[] MediumTokens =
    [
        "semibold", "semi bold", "demibold", "demi bold", "medium", "中黑", "中粗", "粗体"
    ];

    public static IReadOnlyList<string> GetInstalledFontNames()
    {
        return InstalledFonts.Value;
    }

    public static string MatchSubtitleFont(string manualOverride, string titleFont, string bodyFont)
    {
        return MatchSubtitleFont(InstalledFonts.Value, manualOverride, titleFont, bodyFont);
    }

    /// <summary>
    /// Precedence is a non-blank override, then a medium variant of the title font, then one of the
    /// body font, then the trimmed title font, or the trimmed body font when the title is blank;
    /// with fonts ["Example Sans Medium"] and title "Example Sans Bold", the base "Example Sans"
    /// matches and that name is returned.
    /// </summary>
    internal static string MatchSubtitleFont(
        IEnumerable<string> fonts,
        string manualOverride,
        string titleFont,
        string bodyFont)
    {
        if (!string.IsNullOrWhiteSpace(manualOverride))
        {
            return manualOverride.Trim();
        }

        var matched = FindMediumVariant(fonts, titleFont);
        if (!string.IsNullOrWhiteSpace(matched))
        {
            return matched;
        }

        matched = FindMediumVariant(fonts, bodyFont);
        return string.IsNullOrWhiteSpace(matched)
            ? (string.IsNullOrWhiteSpace(titleFont) ? bodyFont.Trim() : titleFont.Trim())
            : matched;
    }

    /// <summary>
    /// Returns one style per block in input order, and each style carries the block's position in
    /// the list as its index.
    /// </summary>
    public static IReadOnlyList<OcrBlockStyle> Classify(
        IReadOnlyList<BaiduOcrTextBlock> blocks,
        string imagePath,
        int pixelHeight)
    {
        if (blocks.Count == 0)
        {
            return Array.Empty<OcrBlockStyle>();
        }

        Bitmap? bitmap = null;
        // A missing or unreadable image leaves the bitmap null, so every density becomes 0 and
        // roles rest on height alone.
        try
        {
            if (File.Exists(imagePath))
            {
                bitmap = new Bitmap(imagePath);
            }
        }
        catch
        {
            bitmap = null;
        }

        try
        {
            var metrics = blocks.Select((block, index) =>
            {
                // Math.Max keeps a zero or negative pixel height from dividing by zero by using 1
                // instead.
                var heightRatio = block.Height / Math.Max(1d, pixelHeight);
                var density = bitmap is null ? 0 : EstimateStrokeDensity(bitmap, block);
                // The density boost is capped at 24%: a density of 0.5 multiplies the height ratio
                // by 1.175, and any density from about 0.686 up gives 1.24.
                var score = heightRatio * (1 + Math.Min(0.24, density * 0.35));
                return (Index: index, HeightRatio: heightRatio, Density: density, Score: score);
            }).ToArray();
            var scores = metrics.Select(item => item.Score).OrderBy(value => value).ToArray();
            // For an even count this takes the upper of the two middle scores: with 4 scores it
            // reads index 2.
            var median = scores[scores.Length / 2];
            return metrics.Select(item =>
            {
                // A height ratio of at least 0.075 makes a title on its own; the relative tests
                // need at least two blocks for a title and three for a subtitle. With a median of
                // 0.03 and no density, a block with ratio 0.05 scores 0.05, which is at least
                // 0.0465 and at least 0.040, so it becomes a title.
                var isTitle = metrics.Length > 1 && item.Score >= median * 1.55 && item.HeightRatio >= 0.040;
                var isSubtitle = metrics.Length > 2 && item.Score >= median * 1.18 && item.HeightRatio >= 0.027;
                var role = item.HeightRatio >= 0.075 || isTitle
                    ? OcrTextRole.Title
                    : item.HeightRatio >= 0.045 || isSubtitle
                        ? OcrTextRole.Subtitle
                        : OcrTextRole.Body;
                return new OcrBlockStyle(item.Index, role, item.Density);
            }).ToArray();
        }
        finally
        {
            // Disposing the bitmap releases the image file that the Bitmap constructor holds open.
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// Returns the first font, in the order given, that starts with the source's base name and
    /// contains a medium token. A blank source or no match gives an empty string. Because the test
    /// is a prefix, a longer family that starts with the same base can also match.
    /// </summary>
    private static string FindMediumVariant(IEnumerable<string> fonts, string sourceFont)
    {
        if (string.IsNullOrWhiteSpace(sourceFont))
        {
            return string.Empty;
        }

        var source = sourceFont.Trim();
        var sourceBase = StripWeightSuffix(source);
        return fonts.FirstOrDefault(font =>
            font.StartsWith(sourceBase, StringComparison.OrdinalIgnoreCase) &&
            MediumTokens.Any(token => font.Contains(token, StringComparison.OrdinalIgnoreCase))) ?? string.Empty;
    }

    /// <summary>
    /// Removes at most one trailing weight word, taking the first match in list order and ignoring
    /// case; "Example Sans SemiBold" hits " SemiBold" before " Bold" and becomes "Example Sans".
    /// </summary>
    private static string StripWeightSuffix(string value)
    {
        var suffixes = new[]
        {
            " Thin", " Light", " ExtraLight", " UltraLight", " Regular", " Medium",
            " SemiBold", " Semibold", " DemiBold", " Bold", " 常规", " 中黑", " 中粗", " 粗体"
        };

        var result = value.Trim();
        foreach (var suffix in suffixes)
        {
            if (result.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                result = result[..^suffix.Length].TrimEnd();
                break;
            }
        }

        // If stripping leaves nothing, the trimmed input is kept, so the base name is not empty.
        return string.IsNullOrWhiteSpace(result) ? value.Trim() : result;
    }

    private static double EstimateStrokeDensity(Bitmap bitmap, BaiduOcrTextBlock block)
    {
        // The clamps keep the sample rectangle inside the bitmap and at least one pixel wide and
        // tall, even for blocks that lie partly or wholly outside the image.
        var left = Math.Clamp((int)Math.Floor(block.Left), 0, Math.Max(0, bitmap.Width - 1));
        var top = Math.Clamp((int)Math.Floor(block.Top), 0, Math.Max(0, bitmap.Height - 1));
        var right = Math.Clamp((int)Math.Ceiling(block.Left + block.Width), left + 1, bitmap.Width);
        var bottom = Math.Clamp((int)Math.Ceiling(block.Top + block.Height), top + 1, bitmap.Height);
        // Steps are a forty-eighth of the width and an eighteenth of the height, with a minimum of
        // 1. A 480 px wide block is sampled every 10 px, and blocks narrower than 96 px are
        // sampled at every pixel.
        var stepX = Math.Max(1, (right - left) / 48);
        var stepY = Math.Max(1, (bottom - top) / 18);
        var luminance = new List<double>(900);
        for (var y = top; y < bottom; y += stepY)
        {
            for (var x = left; x < right; x += stepX)
            {
                var color = bitmap.GetPixel(x, y);
                // These weights are the Rec. 709 luma coefficients, giving a brightness from 0 to
                // 255 per sample.
                luminance.Add(color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722);
            }
        }

        if (luminance.Count < 4)
        {
            return 0;
        }

        var mean = luminance.Average();
        // The mean absolute deviation from the mean brightness; under 5, the area is treated as
        // flat and gets density 0.
        var spread = luminance.Average(value => Math.Abs(value - mean));
        if (spread < 5)
        {
            return 0;
        }

        // Density is the share of samples that differ from the mean by at least max(12, 1.15 ×
        // spread); a spread of 20 gives a threshold of 23.
        var threshold = Math.Max(12, spread * 1.15);
        return (double)luminance.Count(value => Math.Abs(value - mean) >= threshold) / luminance.Count;
    }

    /// <summary>
    /// Keeps trimmed, non-blank family names with case-insensitive duplicates removed, sorted by
    /// the current culture ignoring case. Any exception yields an empty list, so matching falls
    /// back to the given title or body font.
    /// </summary>
    private static string[] LoadInstalledFonts()
    {
        try
        {
            using var collection = new InstalledFontCollection();
            return collection.Families
                .Select(family => family.Name?.Trim() ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
