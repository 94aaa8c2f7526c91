/*
 * Holds two writers that report success as a bool. One sets character spacing through the
 * TextFrame path, with the same per-character fallback and 512-character limit as the TextFrame2
 * writer. The other sets line spacing through TextFrame2 and then TextFrame.
 */
namespace SyvaRix.Services;

public sealed partial class KScaleSession
{
    /// <summary>
    /// 设置形状上文本框的字符间距(字距)。
    /// PowerPoint 形状的文本框字距优先通过 TextFrame.TextRange.Font.Spacing 整体写入,
    /// 失败时改为逐字符写入 TextRange.Characters(i, 1).Font.Spacing。
    /// </summary>
    private static bool ApplyCharacterSpacingToTextFrame(object shape, double value)
    {
        var applied = false;

        // 主路径: shape.TextFrame.TextRange.Font.Spacing
        try
        {
            dynamic textFramePath = shape;
            dynamic font = textFramePath.TextFrame.TextRange.Font;
            font.Spacing = (float)value;
            return true;
        }
        catch
        {
            // 兼容备用路径,避免某些控件异常导致整体失败
        }

        // 备用路径: shape.TextFrame.TextRange.Characters(start, count).Font.Spacing
        try
        {
            dynamic textFramePath = shape;
            dynamic textRange = textFramePath.TextFrame.TextRange;
            // A length of 0, including an unreadable one, skips the loop and leaves the result
            // false.
            var length = TextRangeLength(textRange);

            // 文本过长时逐字符写入代价过高,直接放弃
            if (length > 512)
            {
                return false;
            }

            for (var i = 1; i <= length; i++)
            {
                try
                {
                    dynamic font = textRange.Characters(i, 1).Font;
                    font.Spacing = (float)value;
                    // Any one character that takes the value makes the whole call return true,
                    // even if others failed.
                    applied = true;
                }
                catch
                {
                    // 单字符写入失败时继续尝试后续字符
                }
            }
        }
        catch
        {
            // 忽略当前形状的文本框路径失败
        }

        return applied;
    }

    /// <summary>
    /// 设置形状段落行距。优先通过 TextFrame2.TextRange.ParagraphFormat.SpaceWithin 写入,
    /// 失败时回退到 TextFrame.TextRange.ParagraphFormat.SpaceWithin。
    /// </summary>
    private static bool ApplyLineSpacing(object shape, double value)
    {
        // 段距路径1: TextFrame2.TextRange.ParagraphFormat.SpaceWithin (PowerPoint 优先支持)
        try
        {
            dynamic shapePath = shape;
            dynamic paragraphFormat = shapePath.TextFrame2.TextRange.ParagraphFormat;
            try
            {
                // With the rule on, the spacing readers treat a SpaceWithin of 10 or less as a
                // multiple of the font size; a failed rule switch still lets the value be written.
                paragraphFormat.LineRuleWithin = msoTrue;
            }
            catch
            {
                // 某些控件类型不支持规则切换,无需影响段距写入
            }

            // The value is written as given, so 1.5 written with the rule on reads back as a
            // multiple of 1.5.
            paragraphFormat.SpaceWithin = value;
            return true;
        }
        catch
        {
            // 继续尝试兼容路径
        }

        // 段距路径2: TextFrame.TextRange.ParagraphFormat.SpaceWithin (老版本兼容)
        try
        {
            dynamic shapePath = shape;
            dynamic paragraphFormat = shapePath.TextFrame.TextRange.ParagraphFormat;
            try
            {
                paragraphFormat.LineRuleWithin = msoTrue;
            }
            catch
            {
                // 某些控件类型不支持规则切换,无需影响段距写入
            }

            paragraphFormat.SpaceWithin = value;
            return true;
        }
        catch
        {
            // False is returned only after both the TextFrame2 and the TextFrame writes have
            // thrown.
            return false;
        }
    }
}
