/*
 * Works out numeric font weights from font and family names, and picks the installed font variant
 * whose weight best matches a requested weight. DetectExplicitWeight reads a weight from name
 * words or number schemes, and BaseFamilyName strips those same markers so that differently
 * weighted variants share one family key. Resolve and SupportsBold use a catalog that LoadCatalog
 * builds once from the installed fonts. ResolveFromCandidates builds the same kind of variant list
 * from a caller-supplied name list instead. Both resolvers then use SelectNearest to pick the
 * closest weight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SyvaRix.Services
{
    internal static class FontWeightMatcher
    {
        /// <summary>
        /// Matches only a standalone hundred value from 100 to 900. The lookarounds reject
        /// neighbouring digits and dots, so "1000" and "4.00" yield nothing.
        /// </summary>
        private static readonly Regex NumericWeight = new Regex(
            "(?<![\\d.])(?<weight>100|200|300|400|500|600|700|800|900)(?![\\d.])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a lone digit 1–9, optionally prefixed by W or Wght, with no letter or digit on
        /// either side. "W3" and "Wght7" match, but each digit of "55" fails because its neighbour
        /// is a digit.
        /// </summary>
        private static readonly Regex SeriesWeight = new Regex(
            @"(?<![A-Za-z0-9])(?:W|Wght)?(?<weight>[1-9])(?![A-Za-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Two-digit series codes. These are only reached after the two patterns above fail, so
        /// "55" is decoded here rather than as a single series digit.
        /// </summary>
        private static readonly Regex ChineseNumericWeight = new Regex(
            @"(?<!\d)(?<weight>25|35|45|55|65|75|85|95)(?!\d)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Order matters: DetectExplicitWeight does a substring search and returns the first hit.
        /// Compound tokens must stay ahead of their parts; for example "extra bold" before "bold"
        /// makes "Extra Bold" give 800, not 700.
        /// </summary>
        private static readonly (string Token, int Weight)[] WeightTokens =
        {
            ("extra black", 950), ("ultra black", 950),
            ("extra heavy", 900), ("ultra heavy", 900),
            ("extra bold", 800), ("ultra bold", 800),
            ("extrabold", 800), ("ultrabold", 800),
            ("semi bold", 600), ("demi bold", 600),
            ("semibold", 600), ("demibold", 600),
            ("extra light", 200), ("ultra light", 200),
            ("extralight", 200), ("ultralight", 200),
            ("hairline", 100), ("thin", 100),
            ("light", 300), ("book", 350),
            ("regular", 400), ("normal", 400), ("medium", 500),
            ("bold", 700), ("black", 900), ("heavy", 900),
            ("纤细", 200), ("超细", 200), ("特细", 200),
            ("细体", 300), ("细", 300),
            ("常规", 400), ("中等", 500), ("中黑", 500),
            ("中粗", 600), ("半粗", 600),
            ("特粗", 800), ("超粗", 900),
            ("粗体", 700), ("粗", 700)
        };
        /// <summary>
        /// ExecutionAndPublication runs LoadCatalog once, even when threads race, and they all
        /// share the result. Fonts installed later are not seen for the life of the process.
        /// </summary>
        private static readonly Lazy<FontCatalog> Catalog = new Lazy<FontCatalog>(
            LoadCatalog, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Variants groups full installed names under their base family key. BoldFamilies holds the
        /// base keys where at least one family reported a bold style. Both collections are keyed
        /// case-insensitively.
        /// </summary>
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

        /// <summary>
        /// The first name with a detectable weight wins and later names are ignored. With bold set,
        /// the result is at least 700: "Light" gives 700, "Black" gives 900. Without bold, a name
        /// with no weight gives 400.
        /// </summary>
        internal static int EstimateWeight(IEnumerable<string> sourceNames, bool bold)
        {
            int sourceWeight = 0;
            foreach (string value in sourceNames)
            {
                int detected = DetectExplicitWeight(value);
                if (detected <= 0)
                {
                    continue;
                }

                sourceWeight = detected;
                break;
            }

            if (bold)
            {
                return System.Math.Max(700, sourceWeight);
            }

            return sourceWeight <= 0 ? 400 : sourceWeight;
        }

        /// <summary>
        /// Blank input gives an empty name at weight 400. A family missing from the catalog falls
        /// back to the requested name with its own detected weight. Otherwise the closest installed
        /// variant is chosen.
        /// </summary>
        internal static FontWeightResolution Resolve(string targetFont, int sourceWeight)
        {
            string requested = (targetFont ?? string.Empty).Trim();
            if (requested.Length == 0)
            {
                return new FontWeightResolution(string.Empty, 400, false);
            }

            string baseName = BaseFamilyName(requested);
            if (!Catalog.Value.Variants.TryGetValue(baseName, out List<FontWeightResolution> variants) || variants.Count == 0)
            {
                return CreateResolution(requested);
            }

            return SelectNearest(variants, sourceWeight);
        }

        /// <summary>
        /// Keeps only candidates whose base family equals the requested one, ignoring case. It
        /// drops blank names and keeps the first of any names that differ only in case, then
        /// selects as Resolve does.
        /// </summary>
        internal static FontWeightResolution ResolveFromCandidates(
            string targetFont,
            int sourceWeight,
            IEnumerable<string> installedFontNames)
        {
            string requested = (targetFont ?? string.Empty).Trim();
            if (requested.Length == 0)
            {
                return new FontWeightResolution(string.Empty, 400, false);
            }

            string baseName = BaseFamilyName(requested);
            FontWeightResolution[] variants = (installedFontNames ?? System.Array.Empty<string>())
                .Where(name => string.Equals(BaseFamilyName(name), baseName, System.StringComparison.OrdinalIgnoreCase))
                .Select(CreateResolution)
                .Where(resolution => resolution.Name.Length > 0)
                .GroupBy(resolution => resolution.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();

            if (variants.Length == 0)
            {
                return CreateResolution(requested);
            }

            return SelectNearest(variants, sourceWeight);
        }

        /// <summary>
        /// Sorts by distance from the source weight, then by the lighter weight, then by name. For
        /// source 600 with variants at 500 and 700, both are 100 away, so 500 wins. First throws on
        /// an empty sequence, so both callers check for an empty list first.
        /// </summary>
        private static FontWeightResolution SelectNearest(IEnumerable<FontWeightResolution> variants, int sourceWeight)
        {
            return variants
                .OrderBy(variant => System.Math.Abs(variant.Weight - sourceWeight))
                .ThenBy(variant => variant.Weight)
                .ThenBy(variant => variant.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .First();
        }

        /// <summary>
        /// The third argument records whether a weight was found in the name. Without one, the
        /// weight defaults to 400.
        /// </summary>
        private static FontWeightResolution CreateResolution(string name)
        {
            string value = (name ?? string.Empty).Trim();
            int weight = DetectExplicitWeight(value);
            return new FontWeightResolution(value, weight > 0 ? weight : 400, weight > 0);
        }

        /// <summary>
        /// Looks up the stripped family key. A null or blank name, or a family absent from the
        /// catalog, gives false.
        /// </summary>
        internal static bool SupportsBold(string targetFont)
        {
            string baseName = BaseFamilyName(targetFont);
            return Catalog.Value.BoldFamilies.Contains(baseName);
        }

        /// <summary>
        /// Strips numeric, series and two-digit codes first, then each weight word that stands at
        /// the start or after a separator and ends at the end or before a separator. The remaining
        /// separators collapse to single spaces. "Noto Sans-Extra Bold" becomes "Noto Sans". A name
        /// made only of weight markers, such as "Bold", comes back as the trimmed original, so the
        /// key is never empty for non-blank input.
        /// </summary>
        internal static string BaseFamilyName(string value)
        {
            string result = (value ?? string.Empty).Trim();
            if (result.Length == 0)
            {
                return string.Empty;
            }

            result = NumericWeight.Replace(result, string.Empty);
            result = SeriesWeight.Replace(result, string.Empty);
            result = ChineseNumericWeight.Replace(result, string.Empty);

            foreach ((string token, int _) in WeightTokens)
            {
                result = Regex.Replace(
                    result,
                    @"(?:[\s_-]+|^)" + Regex.Escape(token) + @"(?=$|[\s_-])",
                    " ",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            result = Regex.Replace(result, @"[\s_-]+", " ").Trim();

            return result.Length > 0 ? result : (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Checks sources in priority order: word tokens, then hundred values, then series digits
        /// ×100, then two-digit codes. "Font W6" gives 600 and "Helvetica 55" gives 500. It returns
        /// 0 when nothing is found; callers treat 0 as "no weight".
        /// </summary>
        internal static int DetectExplicitWeight(string value)
        {
            string current = (value ?? string.Empty).Trim();
            if (current.Length == 0)
            {
                return 0;
            }

            foreach ((string token, int weight) in WeightTokens)
            {
                if (current.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return weight;
                }
            }

            Match numeric = NumericWeight.Match(current);
            if (numeric.Success && int.TryParse(numeric.Groups["weight"].Value, out int numericWeight))
            {
                return numericWeight;
            }

            Match series = SeriesWeight.Match(current);
            if (series.Success && int.TryParse(series.Groups["weight"].Value, out int seriesDigit))
            {
                return seriesDigit * 100;
            }

            // Chinese naming systems are not numeric exponents: "55" means
            // Medium, whereas "45" means Regular.
            Match chineseSeries = ChineseNumericWeight.Match(current);
            if (chineseSeries.Success && int.TryParse(chineseSeries.Groups["weight"].Value, out int chineseSeriesDigit))
            {
                switch (chineseSeriesDigit)
                {
                    case 25:
                        return 200;
                    case 35:
                        return 300;
                    case 45:
                        return 400;
                    case 55:
                        return 500;
                    case 65:
                        return 600;
                    case 75:
                        return 700;
                    case 85:
                        return 800;
                    case 95:
                        return 900;
                    default:
                        return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Groups each installed family name under its base key and skips names already present in
        /// that group, ignoring case. A failure partway through keeps the families gathered so far,
        /// so callers may get a partial or empty catalog.
        /// </summary>
        private static FontCatalog LoadCatalog()
        {
            var variants = new Dictionary<string, List<FontWeightResolution>>(System.StringComparer.OrdinalIgnoreCase);
            var bold = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var fonts = new InstalledFontCollection())
                {
                    foreach (FontFamily family in fonts.Families)
                    {
                        string name = (family.Name ?? string.Empty).Trim();
                        if (name.Length == 0)
                        {
                            continue;
                        }

                        // The variant list is created before the weight check, so every non-blank
                        // family produces at least one entry under its key.
                        string baseName = BaseFamilyName(name);
                        if (!variants.TryGetValue(baseName, out List<FontWeightResolution> familyVariants))
                        {
                            familyVariants = new List<FontWeightResolution>();
                            variants[baseName] = familyVariants;
                        }

                        int explicitWeight = DetectExplicitWeight(name);
                        if (!familyVariants.Any(item => string.Equals(item.Name, name, System.StringComparison.OrdinalIgnoreCase)))
                        {
                            familyVariants.Add(new FontWeightResolution(
                                name,
                                explicitWeight > 0 ? explicitWeight : 400,
                                explicitWeight > 0));
                        }

                        try
                        {
                            // Bold support is recorded per base key. One bold-capable family makes
                            // the whole group count as supporting bold.
                            if (family.IsStyleAvailable(FontStyle.Bold))
                            {
                                bold.Add(baseName);
                            }
                        }
                        catch
                        {
                            // A family can reject style probing even when
                            // PowerPoint still exposes its regular style.
                        }
                    }
                }
            }
            catch
            {
                // Font enumeration must never block PPT writeback.
            }

            return new FontCatalog(variants, bold);
        }
    }
}
