/*
 * Works out a presentation theme's default title and body fonts for East Asian and Latin text, and
 * edits the per-script East Asian font entries in the theme XML. GetThemeFontDefaults reads the
 * names through COM, then saves the theme font scheme to a temporary XML file.
 * ResolveThemeFontDefaults refines the names from that XML, choosing supplemental script entries
 * in an order set by the UI culture. The XML helpers work on strings alone, return empty names or
 * unchanged text on bad input, and keep only trimmed names that IsUsableFontName accepts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Adds the trimmed name only when it is usable; duplicates collapse according to the set's
        /// comparer.
        /// </summary>
        private static void AddUsableFontName(HashSet<string> fonts, string? name)
        {
            if (IsUsableFontName(name))
                fonts.Add(name!.Trim());
        }

        /// <summary>
        /// A blank or null family yields an empty string, so unnamed fonts get no label.
        /// </summary>
        internal static string BuildFontUsageDisplayName(string? name, int weight)
        {
            var family = (name ?? string.Empty).Trim();
            if (family.Length == 0)
                return string.Empty;

            // The thresholds are inclusive upper bounds checked in order, so weight 450 takes the
            // ≤ 500 label and 350 takes the ≤ 350 one. Anything up to 100, including 0 or negative
            // values, gets the first label, and anything above 800 gets the last. The result reads
            // family, a middle dot, the label, then the number.
            var label = weight <= 100
                ? "纤细"
                : weight <= 200
                    ? "特细"
                    : weight <= 300
                        ? "细体"
                        : weight <= 350
                            ? "书体"
                            : weight <= 400
                                ? "常规"
                                : weight <= 500
                                    ? "中等"
                                    : weight <= 600
                                        ? "半粗"
                                        : weight <= 700
                                            ? "粗体"
                                            : weight <= 800
                                                ? "特粗"
                                                : "超粗";
            return $"{family} · {label} {weight}";
        }

        public ThemeFontDefaults GetThemeFontDefaults()
        {
            var defaults = new ThemeFontDefaults();
            dynamic? scheme = null;
            dynamic? majorFont = null;
            dynamic? minorFont = null;

            try
            {
                if (!Connect(createIfMissing: false))
                    return defaults;

                // Without a connection or a font scheme, the defaults stay empty.
                scheme = GetActiveThemeFontScheme();
                if (scheme is null)
                    return defaults;

                majorFont = scheme.MajorFont;
                minorFont = scheme.MinorFont;

                // The COM names are kept separately so they survive as the fallback when the XML
                // pass fails or finds nothing.
                var discoveredDefaults = new ThemeFontDefaults
                {
                    ChineseTitleFont = ReadThemeFontName(majorFont, msoThemeEastAsian),
                    ChineseBodyFont = ReadThemeFontName(minorFont, msoThemeEastAsian),
                    EnglishTitleFont = ReadThemeFontName(majorFont, msoThemeLatin),
                    EnglishBodyFont = ReadThemeFontName(minorFont, msoThemeLatin)
                };

                defaults = discoveredDefaults;
                try
                {
                    // Casting to object keeps this call statically bound, instead of being
                    // resolved at run time as a dynamic argument would make it.
                    defaults = ResolveThemeFontDefaults(ReadThemeFontSchemeXml((object)scheme), PreferredEastAsianThemeScripts(), discoveredDefaults);
                }
                catch
                {
                    // COM properties remain the fallback when theme XML cannot be read.
                }

                return defaults;
            }
            catch
            {
                // Returns whatever defaults held when the exception occurred: empty before the COM
                // names were read, and the COM names after that.
                return defaults;
            }
            finally
            {
                // Released in reverse order of acquisition on every exit path.
                ReleaseComReference(minorFont);
                ReleaseComReference(majorFont);
                ReleaseComReference(scheme);
            }
        }

        internal static ThemeFontDefaults ResolveThemeFontDefaults(
            string? xml,
            IEnumerable<string> preferredScripts,
            ThemeFontDefaults? fallback = null)
        {
            // Missing or unparsable XML returns the fallback, with each name trimmed or emptied if
            // it is unusable.
            fallback ??= new ThemeFontDefaults();
            if (string.IsNullOrWhiteSpace(xml))
                return CopyUsableThemeFontDefaults(fallback);

            var document = new XmlDocument();
            try
            {
                document.LoadXml(xml);
            }
            catch
            {
                return CopyUsableThemeFontDefaults(fallback);
            }

            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("a", DrawingMlNamespace);
            // Scripts are trimmed, blanks are dropped and case-insensitive duplicates are removed
            // in first-seen order; a null list gives no scripts and so no supplemental match.
            var scripts = (preferredScripts ?? Array.Empty<string>())
                .Where(script => !string.IsNullOrWhiteSpace(script))
                .Select(script => script.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // East Asian names prefer a supplemental script entry, then the ea typeface, then the
            // COM value. For example, with no usable script entry and an ea typeface of X under
            // majorFont, the title font becomes X. Latin names prefer the COM value and use the
            // XML latin typeface only when COM gave nothing usable.
            return new ThemeFontDefaults
            {
                ChineseTitleFont = FirstUsableThemeFontName(
                    ReadSupplementalFontName(document, namespaces, "majorFont", scripts),
                    ReadThemeTypeface(document, namespaces, "majorFont", "ea"),
                    fallback.ChineseTitleFont),
                ChineseBodyFont = FirstUsableThemeFontName(
                    ReadSupplementalFontName(document, namespaces, "minorFont", scripts),
                    ReadThemeTypeface(document, namespaces, "minorFont", "ea"),
                    fallback.ChineseBodyFont),
                EnglishTitleFont = FirstUsableThemeFontName(
                    fallback.EnglishTitleFont,
                    ReadThemeTypeface(document, namespaces, "majorFont", "latin")),
                EnglishBodyFont = FirstUsableThemeFontName(
                    fallback.EnglishBodyFont,
                    ReadThemeTypeface(document, namespaces, "minorFont", "latin"))
            };
        }

        /// <summary>
        /// Every field becomes a trimmed usable name or an empty string, never null.
        /// </summary>
        private static ThemeFontDefaults CopyUsableThemeFontDefaults(ThemeFontDefaults source)
        {
            return new ThemeFontDefaults
            {
                ChineseTitleFont = FirstUsableThemeFontName(source.ChineseTitleFont),
                ChineseBodyFont = FirstUsableThemeFontName(source.ChineseBodyFont),
                EnglishTitleFont = FirstUsableThemeFontName(source.EnglishTitleFont),
                EnglishBodyFont = FirstUsableThemeFontName(source.EnglishBodyFont)
            };
        }

        private static string ReadThemeTypeface(
            XmlDocument document,
            XmlNamespaceManager namespaces,
            string familyElement,
            string typefaceElement)
        {
            // The root-anchored path is tried first, and the descendant path also finds a
            // fontScheme nested inside another element. A missing node or typeface attribute
            // yields an empty string.
            var node = document.SelectSingleNode($"/a:fontScheme/a:{familyElement}/a:{typefaceElement}", namespaces)
                ?? document.SelectSingleNode($"//a:fontScheme/a:{familyElement}/a:{typefaceElement}", namespaces);
            var typeface = node?.Attributes?["typeface"]?.Value;
            return IsUsableFontName(typeface) ? typeface!.Trim() : string.Empty;
        }

        /// <summary>
        /// Returns the first usable name in argument order, trimmed; if none is usable it returns
        /// an empty string.
        /// </summary>
        private static string FirstUsableThemeFontName(params string?[] names)
        {
            foreach (var name in names)
            {
                if (IsUsableFontName(name))
                    return name!.Trim();
            }

            return string.Empty;
        }

        private static string[] PreferredEastAsianThemeScripts()
        {
            // Script codes follow ISO 15924: Hans is simplified Han, Hant traditional Han, Bopo
            // Bopomofo, Jpan Japanese and Hang Hangul. Matching is by culture-name prefix, so
            // zh-TW takes the traditional order, ja-JP the Japanese one, and zh-CN or any
            // non-Asian culture the simplified-first default.
            var culture = CultureInfo.CurrentUICulture.Name;
            if (culture.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                || culture.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                || culture.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                || culture.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "Hant", "Bopo", "Hans", "Jpan", "Hang" };
            }

            if (culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
                return new[] { "Jpan", "Hans", "Hant", "Bopo", "Hang" };

            if (culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
                return new[] { "Hang", "Hans", "Hant", "Bopo", "Jpan" };

            return new[] { "Hans", "Hant", "Bopo", "Jpan", "Hang" };
        }

        internal static ThemeSupplementalFontDefaults ParseSupplementalThemeFontDefaults(
            string? xml,
            IEnumerable<string> preferredScripts)
        {
            // Returns only the supplemental East Asian names, which stay empty when the XML is
            // missing or malformed or has no usable entry for any script.
            var result = new ThemeSupplementalFontDefaults();
            if (string.IsNullOrWhiteSpace(xml))
                return result;

            var document = new XmlDocument();
            try
            {
                document.LoadXml(xml);
            }
            catch
            {
                return result;
            }

            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("a", DrawingMlNamespace);
            var scripts = (preferredScripts ?? Array.Empty<string>())
                .Where(script => !string.IsNullOrWhiteSpace(script))
                .Select(script => script.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            result.MajorEastAsian = ReadSupplementalFontName(document, namespaces, "majorFont", scripts);
            result.MinorEastAsian = ReadSupplementalFontName(document, namespaces, "minorFont", scripts);
            return result;
        }

        private static string ReadSupplementalFontName(
            XmlDocument document,
            XmlNamespaceManager namespaces,
            string familyElement,
            IEnumerable<string> scripts)
        {
            // Scripts are tried in preference order and the first usable typeface wins. With
            // scripts Hant, Hans and only a Hans entry present, the Hans typeface is returned.
            foreach (var script in scripts)
            {
                var node = document.SelectSingleNode($"/a:fontScheme/a:{familyElement}/a:font[@script='{script}']", namespaces)
                    ?? document.SelectSingleNode($"//a:fontScheme/a:{familyElement}/a:font[@script='{script}']", namespaces);
                var typeface = node?.Attributes?["typeface"]?.Value;
                if (IsUsableFontName(typeface))
                    return typeface!.Trim();
            }

            return string.Empty;
        }

        internal static bool TryUpdateSupplementalThemeFontXml(
            string? xml,
            string? majorEastAsian,
            string? minorEastAsian,
            out string updatedXml,
            out int updatedSlots)
        {
            // On every false return, updatedXml holds the input, or an empty string for null, so
            // callers can write it back unchanged.
            updatedXml = xml ?? string.Empty;
            updatedSlots = 0;
            if (string.IsNullOrWhiteSpace(xml))
                return false;

            var document = new XmlDocument();
            try
            {
                document.LoadXml(xml);
            }
            catch
            {
                return false;
            }

            var namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("a", DrawingMlNamespace);
            // Each family can change at most three script entries, so updatedSlots ranges from 0
            // to 6.
            updatedSlots += UpdateSupplementalFontNodes(document, namespaces, "majorFont", majorEastAsian);
            updatedSlots += UpdateSupplementalFontNodes(document, namespaces, "minorFont", minorEastAsian);
            // When nothing changed, the method returns false with the input text, so an identical
            // font name does not trigger a rewrite.
            if (updatedSlots == 0)
                return false;

            // The XML is serialised again only after at least one attribute changed.
            updatedXml = document.OuterXml;
            return true;
        }

        private static int UpdateSupplementalFontNodes(
            XmlDocument document,
            XmlNamespaceManager namespaces,
            string familyElement,
            string? fontName)
        {
            // A blank target name leaves the family untouched and adds nothing to the count.
            var name = (fontName ?? string.Empty).Trim();
            if (name.Length == 0)
                return 0;

            var updated = 0;
            // Only the Hans, Hant and Bopo entries are rewritten, so Jpan and Hang entries keep
            // their fonts. Missing entries are skipped, not created.
            foreach (var script in new[] { "Hans", "Hant", "Bopo" })
            {
                // Unlike the readers, this lookup is root-anchored only, so it changes entries
                // under a top-level fontScheme element.
                if (document.SelectSingleNode($"/a:fontScheme/a:{familyElement}/a:font[@script='{script}']", namespaces) is not XmlElement node)
                    continue;

                // The comparison is ordinal, so a difference in case alone still counts as a
                // change.
                if (string.Equals(node.GetAttribute("typeface"), name, StringComparison.Ordinal))
                    continue;

                node.SetAttribute("typeface", name);
                updated++;
            }

            return updated;
        }

        private static string ReadThemeFontSchemeXml(object schemeObject)
        {
            dynamic scheme = schemeObject;
            // A GUID in N format gives each call its own temporary file name.
            var temporaryPath = Path.Combine(
                Path.GetTempPath(),
                $"AlvoMex.ThemeFonts.{Guid.NewGuid():N}.xml");
            try
            {
                // The scheme writes its own XML to disk, and the file is read back as UTF-8;
                // errors from either step go to the caller.
                scheme.Save(temporaryPath);
                return File.ReadAllText(temporaryPath, Encoding.UTF8);
            }
            finally
            {
                // Deletion runs even when saving or reading failed, and a failed delete is ignored
                // so it cannot replace the result or the first exception.
                try
                {
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                }
            }
        }
    }
}
