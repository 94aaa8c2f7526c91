/*
 * Infers numeric font weights from font names and picks the font variant whose weight is closest
 * to a source weight. DetectExplicitWeight reads a weight from a name, and BaseFamilyName strips
 * weight markers so that every variant of a family shares one key. Both feed the lazily built
 * catalog of installed families and the candidate lists given to ResolveFromCandidates. Resolve
 * and ResolveFromCandidates rank variants with SelectNearest; when no variant shares the base
 * family, they fall back to resolving the target name itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyvaRix.Services;

/// <summary>
/// Holds the chosen font name and its weight. ExplicitWeight is true when the weight was read from
/// the name and false when it defaulted to 400.
/// </summary>
internal readonly struct FontWeightResolution
{
    public FontWeightResolution(string name, int weight, bool explicitWeight)
    {
        Name = name;
        Weight = weight;
        ExplicitWeight = explicitWeight;
    }

    public string Name { get; }
    public int Weight { get; }
    public bool ExplicitWeight { get; }
}

internal static class FontWeightMatcher
{
    /// <summary>
    /// Matches a standalone hundred from 100 to 900. The lookarounds reject neighbouring digits or
    /// dots, so "1000" and "2.500" do not match.
    /// </summary>
    private static readonly Regex NumericWeight = new(
        @"(?<![\d.])(?<weight>100|200|300|400|500|600|700|800|900)(?![\d.])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a lone digit from 1 to 9, optionally prefixed by W or Wght. DetectExplicitWeight
    /// multiplies it by 100, so "W6" gives 600.
    /// </summary>
    private static readonly Regex SeriesWeight = new(
        @"(?<![A-Za-z0-9])(?:W|Wght)?(?<weight>[1-9])(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ChineseNumericWeight = new(
        @"(?<!\d)(?<weight>25|35|45|55|65|75|85|95)(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// DetectExplicitWeight returns the first token found anywhere in the name, so compound tokens
    /// come before their parts. Because "extrabold" is checked before "bold", "Foo ExtraBold" gives
    /// 800, not 700.
    /// </summary>
    private static readonly (string Token, int Weight)[] WeightTokens =
    [
        ("extra black", 950),
        ("ultra black", 950),
        ("extra heavy", 900),
        ("ultra heavy", 900),
        ("extra bold", 800),
        ("ultra bold", 800),
        ("extrabold", 800),
        ("ultrabold", 800),
        ("semi bold", 600),
        ("demi bold", 600),
        ("semibold", 600),
        ("demibold", 600),
        ("extra light", 200),
        ("ultra light", 200),
        ("extralight", 200),
        ("ultralight", 200),
        ("hairline", 100),
        ("thin", 100),
        ("light", 300),
        ("book", 350),
        ("regular", 400),
        ("normal", 400),
        ("medium", 500),
        ("bold", 700),
        ("black", 900),
        ("heavy", 900),
        ("纤细", 200),
        ("超细", 200),
        ("特细", 200),
        ("细体", 300),
        ("细", 300),
        ("常规", 400),
        ("中等", 500),
        ("中黑", 500),
        ("中粗", 600),
        ("半粗", 600),
        ("特粗", 800),
        ("超粗", 900),
        ("粗体", 700),
        ("粗", 700)
    ];

    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers wait for a single load. The result is
    /// then reused by every later call, even when it is partial or empty.
    /// </summary>
    private static readonly Lazy<FontCatalog> Catalog = new(LoadCatalog, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Uses the first name that yields a weight and ignores the rest; bold raises the result to at
    /// least 700. For example, ["Arial", "Foo Light"] gives 300, or 700 with bold, and names with
    /// no markers give 400.
    /// </summary>
    internal static int EstimateWeight(IEnumerable<string> sourceNames, bool bold)
    {
        var explicitWeight = 0;
        foreach (var sourceName in sourceNames)
        {
            var weight = DetectExplicitWeight(sourceName);
            if (weight <= 0)
            {
                continue;
            }

            explicitWeight = weight;
            break;
        }

        if (bold)
        {
            return Math.Max(700, explicitWeight);
        }

        return explicitWeight <= 0 ? 400 : explicitWeight;
    }

    internal static FontWeightResolution Resolve(string targetFont, int sourceWeight)
    {
        var normalizedTarget = (targetFont ?? string.Empty).Trim();
        if (normalizedTarget.Length == 0)
        {
            return new FontWeightResolution(string.Empty, 400, false);
        }

        // Looking up by base family means "Foo Bold" reaches every installed Foo variant. Without
        // a catalog entry, the target's own name is returned with its detected weight, or 400.
        var family = BaseFamilyName(normalizedTarget);
        if (!Catalog.Value.Variants.TryGetValue(family, out var variants) || variants.Count == 0)
        {
            return CreateResolution(normalizedTarget);
        }

        return SelectNearest(variants, sourceWeight);
    }

    internal static FontWeightResolution ResolveFromCandidates(string targetFont, int sourceWeight, IEnumerable<string> installedFontNames)
    {
        var normalizedTarget = (targetFont ?? string.Empty).Trim();
        if (normalizedTarget.Length == 0)
        {
            return new FontWeightResolution(string.Empty, 400, false);
        }

        var family = BaseFamilyName(normalizedTarget);
        // Keeps candidates whose base family matches ignoring case, drops empty names, and keeps
        // the first of any names that are equal ignoring case. A null list counts as empty.
        var variants = (installedFontNames ?? Array.Empty<string>())
            .Where(name => string.Equals(BaseFamilyName(name), family, StringComparison.OrdinalIgnoreCase))
            .Select(CreateResolution)
            .Where(resolution => resolution.Name.Length > 0)
            .GroupBy(resolution => resolution.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        if (variants.Length == 0)
        {
            return CreateResolution(normalizedTarget);
        }

        return SelectNearest(variants, sourceWeight);
    }

    /// <summary>
    /// Ranks by distance from sourceWeight, then by lower weight, then by name. For sourceWeight
    /// 500 with variants 400 and 600, both are 100 away, so 400 wins. First throws on an empty
    /// sequence, so callers must pass at least one variant.
    /// </summary>
    private static FontWeightResolution SelectNearest(IEnumerable<FontWeightResolution> variants, int sourceWeight)
    {
        return variants
            .OrderBy(variant => Math.Abs(variant.Weight - sourceWeight))
            .ThenBy(variant => variant.Weight)
            .ThenBy(variant => variant.Name, StringComparer.CurrentCultureIgnoreCase)
            .First();
    }

    private static FontWeightResolution CreateResolution(string name)
    {
        var normalizedName = (name ?? string.Empty).Trim();
        var weight = DetectExplicitWeight(normalizedName);
        return new FontWeightResolution(normalizedName, weight > 0 ? weight : 400, weight > 0);
    }

    /// <summary>
    /// Checks the base name, so "Foo Light" asks whether any Foo variant offers bold.
    /// </summary>
    internal static bool SupportsBold(string targetFont)
    {
        var family = BaseFamilyName(targetFont);
        return Catalog.Value.BoldFamilies.Contains(family);
    }

    internal static string BaseFamilyName(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        normalized = NumericWeight.Replace(normalized, string.Empty);
        normalized = SeriesWeight.Replace(normalized, string.Empty);
        normalized = ChineseNumericWeight.Replace(normalized, string.Empty);
        foreach (var (token, _) in WeightTokens)
        {
            // A token is removed only when a separator or the start precedes it and a separator or
            // the end follows it. So "Foo-Bold" becomes "Foo", while "Boldface" is left unchanged.
            normalized = Regex.Replace(
                normalized,
                @"(?:[\s_-]+|^)" + Regex.Escape(token) + @"(?=$|[\s_-])",
                " ",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // If stripping removed everything, as with a name that is only "Bold", the trimmed input
        // is returned instead.
        normalized = Regex.Replace(normalized, @"[\s_-]+", " ").Trim();
        return normalized.Length == 0 ? (value ?? string.Empty).Trim() : normalized;
    }

    internal static int DetectExplicitWeight(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return 0;
        }

        // Word tokens are checked before digits, so "Foo 700 Light" gives 300.
        foreach (var (token, weight) in WeightTokens)
        {
            if (normalized.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return weight;
            }
        }

        var numeric = NumericWeight.Match(normalized);
        if (numeric.Success && int.TryParse(numeric.Groups["weight"].Value, out var numericWeight))
        {
            return numericWeight;
        }

        var series = SeriesWeight.Match(normalized);
        if (series.Success && int.TryParse(series.Groups["weight"].Value, out var seriesWeight))
        {
            return seriesWeight * 100;
        }

        var chineseNumeric = ChineseNumericWeight.Match(normalized);
        // Maps the two-digit codes to hundreds: 55 gives 500 and 75 gives 700.
        return chineseNumeric.Success && int.TryParse(chineseNumeric.Groups["weight"].Value, out var chineseWeight)
            ? chineseWeight switch
            {
                25 => 200,
                35 => 300,
                45 => 400,
                55 => 500,
                65 => 600,
                75 => 700,
                85 => 800,
                95 => 900,
                _ => 0
            }
            : 0;
    }

    /// <summary>
    /// Files every installed family under its BaseFamilyName, adding each distinct name once with
    /// its detected weight (400 when none), and records the base names that offer bold. Errors are
    /// swallowed: a failed bold check loses only that family's flag, and an outer failure keeps
    /// whatever was gathered before it.
    /// </summary>
    private static FontCatalog LoadCatalog()
    {
        var variants = new Dictionary<string, List<FontWeightResolution>>(StringComparer.OrdinalIgnoreCase);
        var boldFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var collection = new InstalledFontCollection();
            foreach (var family in collection.Families)
            {
                var name = (family.Name ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                var baseName = BaseFamilyName(name);
                if (!variants.TryGetValue(baseName, out var familyVariants))
                {
                    familyVariants = new List<FontWeightResolution>();
                    variants[baseName] = familyVariants;
                }

                var weight = DetectExplicitWeight(name);
                if (!familyVariants.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    familyVariants.Add(new FontWeightResolution(name, weight > 0 ? weight : 400, weight > 0));
                }

                try
                {
                    if (family.IsStyleAvailable(FontStyle.Bold))
                    {
                        boldFamilies.Add(baseName);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return new FontCatalog(variants, boldFamilies);
    }

    private sealed class FontCatalog
    {
        public FontCatalog(Dictionary<string, List<FontWeightResolution>> variants, HashSet<string> boldFamilies)
        {
            Variants = variants;
            BoldFamilies = boldFamilies;
        }

        public Dictionary<string, List<FontWeightResolution>> Variants { get; }
        public HashSet<string> BoldFamilies { get; }
    }
}
