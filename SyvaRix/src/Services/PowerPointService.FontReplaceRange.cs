/*
 * Replaces fonts run by run on a text range, choosing title or body targets by role and leaving
 * protected and theme-bound fonts alone. ApplyPresentationFontsToFontObject does the work for each
 * run. ResolveTargetFont and TargetEncodesWeight decide whether a weighted font name or the Bold
 * flag carries the source weight.
 */
using System.Text.Json;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ApplyPresentationFontsToRange(
        dynamic textRange,
        PresentationTextRole role,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        var runsText = ReadString(() => textRange.Text);
        if (string.IsNullOrEmpty(runsText)) return;

        // `TextFrame2.TextRange.Font` 在混合字体文本上经常返回首个字符的字体，导致英文/日文/数字
        // 被误写入中文字体。逐字替换真正的字形段。
        var mutatedRuns = 0;
        // Runs(start, 1) returns the start-th run, and a range never has more runs than
        // characters, so the text length bounds the loop. An empty run or an exception marks the
        // end of the runs.
        for (var start = 1; start <= runsText.Length; start++)
        {
            dynamic? run = null;
            dynamic? font = null;
            try
            {
                run = textRange.Runs(start, 1);
                var runText = ReadString(() => run.Text);
                if (string.IsNullOrEmpty(runText)) break;
                font = run.Font;
                ApplyPresentationFontsToFontObject(font, role, request, protectedFonts, result);
                mutatedRuns++;
            }
            catch
            {
                break;
            }
            finally
            {
                ReleaseComReference(font);
                ReleaseComReference(run);
            }
        }
        // The whole range's Font is used only when not a single run could be processed, and a
        // failure there counts as one failed object.
        if (mutatedRuns > 0) return;

        dynamic? fallbackFont = null;
        try
        {
            fallbackFont = textRange.Font;
            ApplyPresentationFontsToFontObject(fallbackFont, role, request, protectedFonts, result);
        }
        catch
        {
            result.FailedObjects++;
        }
        finally
        {
            ReleaseComReference(fallbackFont);
        }
    }

    private static void ApplyPresentationFontsToFontObject(
        dynamic font,
        PresentationTextRole role,
        PresentationFontReplaceRequest request,
        ISet<string> protectedFonts,
        PresentationFontReplaceResult result)
    {
        string[] currentNames = ReadFontNames(font);
        // A font with any current name in the protected set is counted as protected and left
        // untouched; it is not counted as a title or body run.
        if (currentNames.Any(protectedFonts.Contains))
        {
            result.ProtectedRuns++;
            return;
        }

        if (role == PresentationTextRole.Title) result.TitleRuns++;
        else result.BodyRuns++;

        // Latin binding is judged from NameAscii and Name, and East Asian binding from NameFarEast
        // alone. A run bound on only one script still has the other script replaced.
        var latinThemeBound = IsScriptThemeBound(ReadString(() => font.NameAscii), ReadString(() => font.Name));
        var eastAsianThemeBound = IsScriptThemeBound(ReadString(() => font.NameFarEast), string.Empty);
        if (latinThemeBound || eastAsianThemeBound) result.ThemeBoundRuns++;

        // 主题字体名本身代表设计态样式，不能替换为字重目标名；名单校验仍保留在调用方。
        if (latinThemeBound && eastAsianThemeBound) return;

        var targetName = role == PresentationTextRole.Title ? request.ZhTitle : request.ZhBody;
        var targetEnName = role == PresentationTextRole.Title ? request.EnTitle : request.EnBody;
        var sourceBold = ReadInt(() => font.Bold, 0) != 0;
        var sourceWeight = FontWeightMatcher.EstimateWeight(currentNames, sourceBold);
        var resolved = ResolveTargetFont(targetName, sourceWeight, request.NearestWeight);
        var resolvedEn = ResolveTargetFont(targetEnName, sourceWeight, request.NearestWeight);
        // 原字体已表达 Heavy/Semibold 等字重时，必须写真实字体名而不是 Bold=-1。
        // Bold + 非 Heavy 字体会让 PowerPoint 选择错误粗细。
        var encodesWeightInName = sourceWeight >= 600 &&
            TargetEncodesWeight(targetName, resolved) &&
            TargetEncodesWeight(targetEnName, resolvedEn);
        // Example: a source estimated at 700 with NearestWeight on, where either target's
        // resolution lacks an explicit weight of 600 or more, is resolved at 400 and then gets
        // Bold set. If both targets resolve to such a weight, the weighted names are written and
        // Bold is cleared.
        if (sourceWeight >= 600 && request.NearestWeight && !encodesWeightInName)
        {
            resolved = ResolveTargetFont(targetName, 400, nearestWeight: true);
            resolvedEn = ResolveTargetFont(targetEnName, 400, nearestWeight: true);
        }
        ApplyResolvedFontNames(
            font,
            resolved.Name,
            resolvedEn.Name,
            applyEastAsian: !eastAsianThemeBound,
            applyLatin: !latinThemeBound);
        try { font.Bold = (sourceWeight >= 600 && !encodesWeightInName) ? msoTrue : msoFalse; }
        catch { /* 字体对象能赋名但不接受字形属性时，保留名称替换结果 */ }
        result.ReplacedRuns++;
    }

    private static FontWeightResolution ResolveTargetFont(string target, int sourceWeight, bool nearestWeight)
    {
        // Without nearest-weight matching, the trimmed target is used as typed, with its detected
        // weight or 400 when none is found; the last argument records whether a weight was found.
        if (nearestWeight) return FontWeightMatcher.Resolve(target, sourceWeight);
        var explicitBase = (target ?? string.Empty).Trim();
        var explicitWeight = FontWeightMatcher.DetectExplicitWeight(explicitBase);
        return new FontWeightResolution(explicitBase, explicitWeight > 0 ? explicitWeight : 400, explicitWeight > 0);
    }

    private static bool TargetEncodesWeight(string target, FontWeightResolution resolution)
    {
        // A blank target counts as encoding the weight, so it never forces the Bold fallback by
        // itself.
        if (string.IsNullOrWhiteSpace(target)) return true;
        return resolution.ExplicitWeight && resolution.Weight >= 600;
    }
}
