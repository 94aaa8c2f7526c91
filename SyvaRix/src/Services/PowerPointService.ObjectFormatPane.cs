/*
 * Hides the first visible PowerPoint command bar whose name looks like an object-formatting pane.
 * It reaches the bars through late-bound dynamic COM calls. TryCloseVisibleObjectFormatPane walks
 * the bars and uses IsObjectFormatCommandBar to test each one. That test reads the internal and
 * localized names with ReadCommandBarText, then matches them in IsObjectFormatCommandBarName. COM
 * failures become false or an empty name instead of exceptions.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private bool TryCloseVisibleObjectFormatPane()
    {
        try
        {
            dynamic commandBars = Application.CommandBars;
            int count = Convert.ToInt32(commandBars.Count);
            // The CommandBars collection is indexed from 1, so the loop runs from 1 to Count
            // inclusive.
            for (int index = 1; index <= count; index++)
            {
                dynamic bar = commandBars.Item(index);
                if (!IsObjectFormatCommandBar(bar))
                {
                    continue;
                }

                bool visible = Convert.ToBoolean(bar.Visible);
                if (!visible)
                {
                    continue;
                }

                // Only the first visible match is hidden, and the method returns at once.
                bar.Visible = false;
                return true;
            }
        }
        catch
        {
        }

        // Reached when no visible bar matches or any COM call threw.
        return false;
    }

    private static bool IsObjectFormatCommandBar(dynamic bar)
    {
        string name = ReadCommandBarText(bar, "Name");
        string localized = ReadCommandBarText(bar, "NameLocal");
        return IsObjectFormatCommandBarName(name) || IsObjectFormatCommandBarName(localized);
    }

    private static string ReadCommandBarText(dynamic bar, string propertyName)
    {
        try
        {
            // Any property name other than "Name" reads NameLocal.
            object value = propertyName == "Name" ? bar.Name : bar.NameLocal;
            return Convert.ToString(value) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool IsObjectFormatCommandBarName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (value.Equals("Format Object", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Format Shape", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Format Picture", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Format Chart Area", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This runs after the exact matches, so "Format Background" is rejected here before
        // keyword matching.
        if (ContainsOrdinalIgnoreCase(value, "Background") || ContainsOrdinalIgnoreCase(value, "背景"))
        {
            return false;
        }

        string lower = value.ToLowerInvariant();
        // For example, "Format Chart Title" lowercased contains "format" and "chart", so it
        // matches. The second clause does the same with the listed Chinese terms.
        return lower.Contains("format") && (lower.Contains("object") || lower.Contains("shape") || lower.Contains("picture") || lower.Contains("chart")) ||
            ContainsOrdinalIgnoreCase(value, "格式") && (ContainsOrdinalIgnoreCase(value, "对象") || ContainsOrdinalIgnoreCase(value, "形状") || ContainsOrdinalIgnoreCase(value, "图片") || ContainsOrdinalIgnoreCase(value, "图表"));
    }
}
