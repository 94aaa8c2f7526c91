/*
 * Writes and reads font names on PowerPoint COM font objects through late-bound dynamic calls,
 * skipping any property that throws. ApplyResolvedFontNames puts a Latin name into Name, NameAscii
 * and the nested Latin object, and an East Asian name into NameFarEast and the nested EastAsian
 * object. ReadFontNames gathers every readable, non-blank name from the flat properties and both
 * nested objects into a case-insensitive set. Nested COM objects fetched along the way are handed
 * to ReleaseComReference in finally blocks. IsScriptThemeBound checks whether a script's font name
 * starts with "+mj-" or "+mn-", and looks at the fallback name only when the primary is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        private static void ApplyResolvedFontNames(
            dynamic font,
            string zhFont,
            string enFont,
            bool applyEastAsian = true,
            bool applyLatin = true)
        {
            // A blank or whitespace name is skipped, so an unresolved font never overwrites the
            // current one. Each write has its own try, so one failing property does not stop the
            // others.
            if (applyLatin && !string.IsNullOrWhiteSpace(enFont))
            {
                try
                {
                    font.Name = enFont;
                }
                catch
                {
                }

                try
                {
                    font.NameAscii = enFont;
                }
                catch
                {
                }

                // It is declared outside the try so finally can release the proxy even when the
                // write fails. It stays null if reading font.Latin throws.
                dynamic? latinFont = null;
                try
                {
                    // 每一步单独捕获异常，以免拉丁文写入失败时把后面的中文写入一起吞掉。
                    latinFont = font.Latin;
                    latinFont.Name = enFont;
                }
                catch
                {
                    // 部分 PowerPoint 版本/图形对象不暴露 Latin 子对象；外层仍已设置 Name 与 NameAscii。
                }
                finally
                {
                    ReleaseComReference(latinFont);
                }
            }

            // This half is independent of the Latin half: with applyLatin false and applyEastAsian
            // true, only the far-east names are set.
            if (applyEastAsian && !string.IsNullOrWhiteSpace(zhFont))
            {
                try
                {
                    font.NameFarEast = zhFont;
                }
                catch
                {
                }

                dynamic? eastAsianFont = null;
                try
                {
                    eastAsianFont = font.EastAsian;
                    eastAsianFont.Name = zhFont;
                }
                catch
                {
                    // 不支持分开写入 East Asian 的图形对象至少会保留 NameFarEast。
                }
                finally
                {
                    ReleaseComReference(eastAsianFont);
                }
            }
        }

        /// <summary>
        /// For example, a primary of "  " falls through to a fallback of "+mn-ea" and returns true.
        /// A primary of "Arial" returns false even when the fallback starts with a theme prefix.
        /// </summary>
        internal static bool IsScriptThemeBound(string? primaryName, string? fallbackName)
        {
            var primary = (primaryName ?? string.Empty).Trim();
            return primary.Length > 0
                ? IsThemeFontToken(primary)
                : IsThemeFontToken(fallbackName);
        }

        /// <summary>
        /// Names that differ only in case collapse into one entry, so Name "Arial" and NameAscii
        /// "arial" give a single entry. The set makes no promise about the order of the returned
        /// array.
        /// </summary>
        private static string[] ReadFontNames(dynamic fontObject)
        {
            var font = fontObject;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddFontName(names, () => font.Name);
            AddFontName(names, () => font.NameFarEast);
            AddFontName(names, () => font.NameAscii);
            AddFontName(names, () => font.NameOther);
            AddFontName(names, () => font.NameComplexScript);
            AddNestedFontName(names, () => font.Latin);
            AddNestedFontName(names, () => font.EastAsian);
            return names.ToArray();
        }

        /// <summary>
        /// An exception from the factory or from the name read is swallowed, and names is left
        /// unchanged.
        /// </summary>
        private static void AddNestedFontName(ISet<string> names, Func<object?> fontFactory)
        {
            // dynamic 属性也可能按需创建 COM 代理。这里和上面的嵌套 latinFont/eastAsianFont
            // 一样立即释放，避免批量打开多页后源演示文稿无法被 PowerPoint/文件系统释放。
            dynamic? nestedFont = null;
            try
            {
                nestedFont = fontFactory();
                AddFontName(names, () => nestedFont.Name);
            }
            catch
            {
            }
            finally
            {
                ReleaseComReference(nestedFont);
            }
        }

        private static void AddFontName(ISet<string> names, Func<object?> reader)
        {
            // COM/动态字体属性读取属于边缘探测；个别缺字体、训练字体或异常模板即使不可读，
            // 也绝不能让 PowerPointService 整体失败。读取失败时直接跳过，由调用方继续安全降级。
            try
            {
                // The value is converted to text and trimmed before the blank check, so
                // whitespace-only results are never added.
                var value = Convert.ToString(reader())?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    names.Add(value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The name is trimmed first, and null is treated as empty, which returns false. The prefix
        /// match ignores case.
        /// </summary>
        private static bool IsThemeFontToken(string? name)
        {
            var value = (name ?? string.Empty).Trim();
            return value.StartsWith("+mj-", StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith("+mn-", StringComparison.OrdinalIgnoreCase);
        }
    }
}
